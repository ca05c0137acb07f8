using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Source-generated serialization for every JSON shape that crosses the
/// RunPod boundary, wire envelopes included. One context serves both
/// directions: inbound responses (deserialization) and outbound request
/// bodies (the submit and worker patch bodies and the create and update
/// bodies). Serialization through this context keeps request and
/// response properties on one shared contract, with camelCase property
/// names on outbound bodies.
/// </summary>
[JsonSourceGenerationOptions(
		PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		UseStringEnumConverter = true)]
// Wire envelopes.
[JsonSerializable(typeof(RunPodGpuListWire))]
[JsonSerializable(typeof(RunPodDataCenterListWire))]
[JsonSerializable(typeof(RunPodEndpointListWire))]
[JsonSerializable(typeof(RunPodNetworkVolumeListWire))]
// NetworkVolume bodies.
[JsonSerializable(typeof(RunPodNetworkVolume))]
[JsonSerializable(typeof(RunPodCreateNetworkVolume))]
[JsonSerializable(typeof(RunPodErrorWire))]
[JsonSerializable(typeof(RunPodSubmitWire))]
[JsonSerializable(typeof(RunPodWorkerPatchWire))]
// Write bodies.
[JsonSerializable(typeof(RunPodCreateEndpoint))]
[JsonSerializable(typeof(RunPodUpdateEndpoint))]
// Control-plane entities.
[JsonSerializable(typeof(RunPodEndpoint))]
[JsonSerializable(typeof(RunPodWorkerListing))]
[JsonSerializable(typeof(RunPodJobSubmission))]
[JsonSerializable(typeof(RunPodJobStatus))]
[JsonSerializable(typeof(RunPodHealth))]
[JsonSerializable(typeof(RunPodPurgeResult))]
[JsonSerializable(typeof(RunPodGpuType))]
[JsonSerializable(typeof(RunPodDataCenter))]
// Raw JSON payloads.
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class RunPodJsonContext : JsonSerializerContext;
