namespace Calletec.Infrastructure.RunPod;

using Jobs;

/// <summary>Supplies the costing a remote submission is guarded with.</summary>
public interface IRemoteSubmissionCostingSource
{
    /// <summary>
    /// Returns a ValueTask, so an implementation that already holds the costing can answer without
    /// allocating a Task.
    /// </summary>
    ValueTask<RemoteSubmissionCosting> CostingForAsync(JobRequest request, CancellationToken cancellationToken = default);
}
