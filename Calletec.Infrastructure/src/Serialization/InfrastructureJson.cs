/*
 * The reflection-based JSON options of the infrastructure's own files (the job journal's lines
 * above all): camelCase names read case-insensitively, enums by member name, nulls left out. They
 * match the options of InfrastructureJsonContext, so both write the same shapes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Serialization;

public static class InfrastructureJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string SerializeOptions<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? DeserializeOptions<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
