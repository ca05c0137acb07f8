using System;
using System.Collections.Generic;
using System.Text.Json;


namespace Calletec.Infrastructure.RunPod.Observability;

/// <summary>
/// The provider-observed health of one endpoint: endpoint identity, the
/// observed job counters and the observed worker counters.
/// </summary>
public sealed record ObservedHealth(
    string EndpointId,
    ObservedJobCounts Jobs,
    ObservedWorkerCounts Workers);

/// <summary>
/// The result of a provider <c>get-workers</c> call: the endpoint version,
/// the <c>summary</c> member's lifecycle counts, and the returned worker
/// records.
/// </summary>
public sealed record ObservedWorkerListing(
    int? EndpointVersion,
    ObservedWorkerSummary Summary,
    IReadOnlyList<ObservedWorker> Workers);

/// <summary>
/// The provider's <c>workers.summary</c> lifecycle counts: each group counts
/// every worker with that current status, and <see cref="Total"/> counts
/// every returned worker.
/// </summary>
public sealed record ObservedWorkerSummary(
    int Running,
    int Idle,
    int Initializing,
    int Throttled,
    int Unhealthy,
    int Total);

/// <summary>
/// One returned worker. <see cref="IsStale"/> is the provider's
/// <c>Worker.isStale</c> flag.
/// </summary>
public sealed record ObservedWorker(
    string Id,
    ObservedWorkerStatus Status,
    string GpuTypeId,
    string DataCenterId,
    int? UptimeSeconds,
    bool IsStale,
    int? Version);

/// <summary>
/// The provider <c>jobs[0].timings</c> pair of a job trace response. Both
/// members are absent when the provider omitted them.
/// </summary>
public sealed record ObservedJobTimings(int? DelayTime, int? ExecutionTime);

/// <summary>
/// One worker's log document, together with the endpoint and worker it was
/// retrieved for.
/// </summary>
public sealed record ObservedWorkerLogs(
    string EndpointId,
    string WorkerId,
    string Body);
