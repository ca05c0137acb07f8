namespace Calletec.Infrastructure.RunPod;

using System.Text.Json;
using Model;

/// <summary>RunPod's Serverless queue protocol for one endpoint.</summary>
public interface IRunPodDataApi
{
    /// <summary>
    /// EndpointId fixes the one endpoint every call below targets, and job ids have meaning only
    /// against it.
    /// </summary>
    string EndpointId { get; }

    /// <summary>
    /// RunAsync returns only a submission, while RunSyncAsync returns a job status directly; policy
    /// is optional for both.
    /// </summary>
    Task<RunPodJobSubmission> RunAsync(JsonElement input, RunPodJobPolicy? policy = null, CancellationToken cancellationToken = default);

    Task<RunPodJobStatus> RunSyncAsync(JsonElement input, RunPodJobPolicy? policy = null, CancellationToken cancellationToken = default);

    Task<RunPodJobStatus> GetStatusAsync(string jobId, CancellationToken cancellationToken = default);

    Task<RunPodJobStatus> CancelAsync(string jobId, CancellationToken cancellationToken = default);

    Task<RunPodJobSubmission> RetryAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Purge acts on the endpoint's whole queue, not on one job id.
    /// </summary>
    Task<RunPodPurgeResult> PurgeQueueAsync(CancellationToken cancellationToken = default);

    Task<RunPodHealth> GetHealthAsync(CancellationToken cancellationToken = default);
}
