using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// One create request: desired endpoint state plus the `env` dictionary.
/// `FlashBoot` and `TimeoutMilliseconds` serialize as `flashboot` and `timeout`.
/// </summary>
public sealed record RunPodCreateEndpoint(string Name, RunPodEndpointType Type, RunPodScaling Scaling,
    string? Image = null, RunPodGpuSelection? Gpu = null, RunPodWorkerBounds? Workers = null,
    [property: JsonPropertyName("flashboot")] RunPodFlashBoot? FlashBoot = null, int? Disk = null,
    IReadOnlyDictionary<string, string>? Env = null, IReadOnlyList<string>? DataCenterIds = null,
    IReadOnlyList<string>? NetworkVolumes = null,
    [property: JsonPropertyName("timeout")] int? TimeoutMilliseconds = null,
    string? Registry = null, string? TemplateId = null);
