/*
 * Declares reads of one endpoint's health, its workers, one worker's logs and one job's timings,
 * each keyed by endpoint id and cancellable, plus a worker status enum.
 */
namespace Calletec.Infrastructure.RunPod.Observability;

public interface IEndpointObservability
{
    Task<ObservedHealth> ReadHealthAsync(string endpointId, CancellationToken cancellationToken = default);

    Task<ObservedWorkerListing> ReadWorkersAsync(string endpointId, CancellationToken cancellationToken = default);

    Task<ObservedWorkerLogs> ReadWorkerLogsAsync(string endpointId, string workerId, CancellationToken cancellationToken = default);

    Task<ObservedJobTimings> ReadJobTimingsAsync(string endpointId, string jobId, CancellationToken cancellationToken = default);
}

public enum ObservedWorkerStatus
{
    /// <summary>
    /// Unknown is the zero value, so a status that is never set reads as Unknown.
    /// </summary>
    Unknown,
    Running,
    Idle,
    Initializing,
    Throttled,
    Unhealthy,
}
