/*
 * Wraps System.Text.Json so callers serialize either through generated type metadata or through an
 * options object, and offers shared options for the second path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace DradeDor.Serialization;

// One place for the app's JSON settings, matching AppJsonContext's defaults:
// camelCase names, indented output, nothing ignored, enums as numbers.
internal static class AppJson
{
	/// <summary>
	/// The reflection-based resolver lets the options-based methods handle any type without
	/// generated metadata.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.Never,
		TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
	};

	/// <summary>
	/// These overloads ignore Options and use the settings carried by the given JsonTypeInfo.
	/// </summary>
	public static string Serialize<T>(T value, JsonTypeInfo<T> info) => JsonSerializer.Serialize(value, info);

	/// <summary>
	/// The JSON literal null deserializes to null rather than throwing.
	/// </summary>
	public static T? Deserialize<T>(string json, JsonTypeInfo<T> info) => JsonSerializer.Deserialize(json, info);

	public static string SerializeOptions<T>(T value, JsonSerializerOptions options) => JsonSerializer.Serialize(value, options);

	public static T? DeserializeOptions<T>(string json, JsonSerializerOptions options) => JsonSerializer.Deserialize<T>(json, options);
}
