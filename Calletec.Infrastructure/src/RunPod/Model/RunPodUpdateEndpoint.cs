/*
 * Carries a partial endpoint update in which every member left null keeps that setting as it is,
 * so callers fill in only what should change.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// An empty DataCenterIds or NetworkVolumes list is not null, so it still counts as a change, and
/// ChangesNothing is marked JsonIgnore so it stays out of the serialized JSON.
/// </summary>
public sealed record RunPodUpdateEndpoint(
    string? Image = null,
    RunPodGpuSelection? Gpu = null,
    IReadOnlyList<string>? DataCenterIds = null,
    string? Registry = null,
    IReadOnlyList<string>? NetworkVolumes = null,
    int? Disk = null)
{
    /// <summary>True when the update sets no field at all.</summary>
    [JsonIgnore]
    public bool ChangesNothing =>
        Image is null && Gpu is null && DataCenterIds is null &&
        Registry is null && NetworkVolumes is null && Disk is null;
}
