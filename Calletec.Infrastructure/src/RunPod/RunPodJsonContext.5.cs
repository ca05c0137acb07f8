using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UseStringEnumConverter = true)]
    [JsonSerializable(typeof(RunPodGpuListWire))]
    [JsonSerializable(typeof(RunPodDataCenterListWire))]
    [JsonSerializable(typeof(RunPodEndpointListWire))]
    [JsonSerializable(typeof(RunPodNetworkVolumeListWire))]
    [JsonSerializable(typeof(Model.RunPodNetworkVolume))]
    [JsonSerializable(typeof(Model.RunPodCreateNetworkVolume))]
    [JsonSerializable(typeof(RunPodErrorWire))]
    [JsonSerializable(typeof(RunPodSubmitWire))]
    [JsonSerializable(typeof(RunPodWorkerPatchWire))]
    [JsonSerializable(typeof(Model.RunPodCreateEndpoint))]
    [JsonSerializable(typeof(Model.RunPodUpdateEndpoint))]
    [JsonSerializable(typeof(Model.RunPodEndpoint))]
    [JsonSerializable(typeof(Model.RunPodWorkerListing))]
    [JsonSerializable(typeof(Model.RunPodJobSubmission))]
    [JsonSerializable(typeof(Model.RunPodJobStatus))]
    [JsonSerializable(typeof(Model.RunPodHealth))]
    [JsonSerializable(typeof(Model.RunPodPurgeResult))]
    [JsonSerializable(typeof(Model.RunPodGpuType))]
    [JsonSerializable(typeof(Model.RunPodDataCenter))]
    [JsonSerializable(typeof(System.Text.Json.JsonElement))]
    internal sealed partial class RunPodJsonContext : JsonSerializerContext;
}
