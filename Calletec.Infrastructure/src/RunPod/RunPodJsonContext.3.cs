/*
 * Registers every RunPod request, response and model type with one System.Text.Json context, so
 * these types are serialized from generated metadata rather than runtime reflection. Each
 * registered type gets a typed property on the context, such as
 * RunPodJsonContext.Default.RunPodEndpoint, to pass to JsonSerializer. A type with no attribute
 * here has no metadata in this context, so a new wire shape must be added to the list. Registering
 * JsonElement lets untyped JSON fragments go through the same context.
 */
using System.Text.Json;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

// The options apply to every listed type: a property named DisplayName is written as
// "displayName", a null property is left out, and an enum is written by its name.
[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodGpuListWire))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodDataCenterListWire))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodEndpointListWire))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodNetworkVolumeListWire))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodNetworkVolume))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodCreateNetworkVolume))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodErrorWire))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodSubmitWire))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodWorkerPatchWire))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodCreateEndpoint))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodUpdateEndpoint))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodEndpoint))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodWorkerListing))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodJobSubmission))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodJobStatus))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodHealth))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodPurgeResult))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodGpuType))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(RunPodDataCenter))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(JsonElement))]
internal sealed partial class RunPodJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
