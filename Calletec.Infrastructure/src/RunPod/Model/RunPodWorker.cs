/*
 * Records the state of one worker running behind an endpoint, as reported by the provider.
 */
using System;

namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// Only Id, Status and IsStale are non-nullable, so every other detail may be absent.
/// </summary>
public sealed record RunPodWorker(
    string Id,
    RunPodWorkerStatus Status,
    bool IsStale,
    int? Version,
    int? GpuCount,
    string? Image,
    int? UptimeSeconds,
    string? GpuTypeId,
    string? DataCenterId,
    DateTimeOffset? StartedAt);
