/*
 * Immutable record for an endpoint's GPU choice: required pool names plus an optional count,
 * excluded types and CUDA limits, each defaulting to null when omitted.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// An endpoint's GPU allocation: data-center-wide pool buckets plus who to drop (exclusions)
/// and/or who to keep (CUDA floor / allow-list).
/// </summary>
public sealed record RunPodGpuSelection(
    IReadOnlyList<string> Pools,
    int? Count = null,
    IReadOnlyList<string>? ExcludedTypes = null,
    IReadOnlyList<string>? AllowedCudaVersions = null,
    string? MinCudaVersion = null)
{
    /// <summary>
    /// Replaces the synthesized property and is seeded from the constructor parameter, so object
    /// initializers and `with` copies can still set it.
    /// </summary>
    public IReadOnlyList<string> Pools { get; init; } = Pools;
    /// <summary>
    /// Null means no count was given; the record does not check for zero or negative values.
    /// </summary>
    public int? Count { get; init; } = Count;
    public IReadOnlyList<string>? ExcludedTypes { get; init; } = ExcludedTypes;
    /// <summary>
    /// Null and an empty list stay distinct, and nothing here reconciles this list with
    /// MinCudaVersion.
    /// </summary>
    public IReadOnlyList<string>? AllowedCudaVersions { get; init; } = AllowedCudaVersions;
    public string? MinCudaVersion { get; init; } = MinCudaVersion;
}
