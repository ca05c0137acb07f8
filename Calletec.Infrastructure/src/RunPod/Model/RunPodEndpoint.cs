/*
 * Holds one serverless endpoint as the provider's JSON API returns it, with its GPU, worker,
 * scaling and URL settings grouped into nested records.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// FlashBoot is read from and written to the all-lowercase flashboot JSON key, and the four
/// trailing members default to null when not given.
/// </summary>
public sealed record RunPodEndpoint(
    string Id,
    string Name,
    RunPodEndpointType Type,
    RunPodGpuSelection Gpu,
    RunPodWorkerBounds Workers,
    RunPodScaling Scaling,
    [property: JsonPropertyName("flashboot")] RunPodFlashBoot? FlashBoot,
    RunPodRequestUrls RequestUrls,
    DateTimeOffset? CreatedAt,
    string? Image = null,
    IReadOnlyList<string>? DataCenterIds = null,
    IReadOnlyList<string>? NetworkVolumes = null,
    int? Disk = null);
