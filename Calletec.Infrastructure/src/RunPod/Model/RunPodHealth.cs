/*
 * Immutable records that report an endpoint's health as job and per-state worker counts, plus a
 * purge's removed count and status.
 */
namespace Calletec.Infrastructure.RunPod.Model;

public sealed record RunPodWorkerCounts(
    int Idle,
    int Initializing,
    int Ready,
    int Running,
    int Throttled,
    int Unhealthy);

public sealed record RunPodHealth(
    RunPodJobCounts Jobs,
    RunPodWorkerCounts Workers);

public sealed record RunPodPurgeResult(
    int Removed,
    string Status);
