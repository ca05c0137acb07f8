#pragma warning disable IL2026, IL3050, IL3051
// Source-generated model metadata for the RunPod Serverless API.
//
// Properties are written in camelCase and null values are left out.
// UseStringEnumConverter writes RunPodScalingType as strings, both directly
// and nested in RunPodScaling's Type property.
using System.Text.Json.Serialization;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(RunPodGpuListWire))]
[JsonSerializable(typeof(RunPodDataCenterListWire))]
[JsonSerializable(typeof(RunPodEndpointListWire))]
[JsonSerializable(typeof(RunPodNetworkVolumeListWire))]
[JsonSerializable(typeof(RunPodNetworkVolume))]
[JsonSerializable(typeof(RunPodCreateNetworkVolume))]
[JsonSerializable(typeof(RunPodErrorWire))]
[JsonSerializable(typeof(RunPodSubmitWire))]
[JsonSerializable(typeof(RunPodWorkerPatchWire))]
[JsonSerializable(typeof(RunPodCreateEndpoint))]
[JsonSerializable(typeof(RunPodUpdateEndpoint))]
[JsonSerializable(typeof(RunPodEndpoint))]
[JsonSerializable(typeof(RunPodWorkerListing))]
[JsonSerializable(typeof(RunPodJobSubmission))]
[JsonSerializable(typeof(RunPodJobStatus))]
[JsonSerializable(typeof(RunPodHealth))]
[JsonSerializable(typeof(RunPodPurgeResult))]
[JsonSerializable(typeof(RunPodGpuType))]
[JsonSerializable(typeof(RunPodDataCenter))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
internal sealed partial class RunPodJsonContext : JsonSerializerContext;
