using System.Text.Json.Serialization;
using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Serialization
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false)]
    [JsonSerializable(typeof(ComponentManifest))]
    internal sealed partial class RuntimeJsonContext : JsonSerializerContext
    {
    }
}
