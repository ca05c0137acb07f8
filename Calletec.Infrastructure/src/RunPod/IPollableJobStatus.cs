namespace Calletec.Infrastructure.RunPod;

using Jobs;

/// <summary>Reads the current progress of a remote job.</summary>
public interface IPollableJobStatus
{
    /// <summary>
    /// Each call is one poll that returns a snapshot; callers repeat it to follow the remote job.
    /// </summary>
    Task<JobProgress> PollAsync(JobId id, CancellationToken cancellationToken = default);
}
