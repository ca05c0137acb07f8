using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Hostinger
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.Hostinger.HostingerRunnerSubmitWire))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodJobSubmission))]
    [JsonSerializable(typeof(global::Calletec.Infrastructure.RunPod.Model.RunPodJobStatus))]
    internal sealed partial class HostingerRunnerJsonContext : JsonSerializerContext
    {
    }
}
