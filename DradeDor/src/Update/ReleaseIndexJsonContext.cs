#nullable disable

using System.Text.Json.Serialization;

namespace DradeDor.Update;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never, UseStringEnumConverter = false)]
[JsonSerializable(typeof(ReleaseIndexDocument))]
internal sealed partial class ReleaseIndexJsonContext : JsonSerializerContext
{
}
