namespace Calletec.Infrastructure.Hostinger;

using Calletec.Infrastructure.RunPod.Model;
using System.Text.Json;

/// <summary>
/// NZ's direct .NET client for the Hostinger runner's own authenticated local
/// HTTP API. A separate interface from RunPod's data API on purpose: the runner
/// never speaks RunPod's Serverless queue protocol — it speaks its own
/// submit/status/cancel protocol over one loopback listener.
/// </summary>
public interface IHostingerRunnerApi
{
    /// <summary>
    /// A stable, non-secret identifier for the endpoint this client speaks to
    /// (credential data never enters a cache key).
    /// </summary>
    string EndpointId { get; }

    /// <summary>Submits a run with <paramref name="input"/> under <paramref name="policy"/>.</summary>
    Task<RunPodJobSubmission> SubmitAsync(
        JsonElement input,
        RunPodJobPolicy policy,
        CancellationToken cancellationToken = default);

    /// <summary>Current status of a previously submitted run, by its own id.</summary>
    Task<RunPodJobStatus> GetStatusAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels a previously submitted run by its own id and returns its status
    /// afterwards.
    /// </summary>
    Task<RunPodJobStatus> CancelAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Polls the container's own authenticated health probe until it answers
    /// successfully, or the deadline passes — and raises a clear un-warmed
    /// failure rather than treating a still-starting container as ready.
    /// </summary>
    Task WaitForHealthyAsync(CancellationToken cancellationToken = default);
}
