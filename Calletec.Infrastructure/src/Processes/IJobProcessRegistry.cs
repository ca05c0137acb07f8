namespace Calletec.Infrastructure.Processes;

using System.Diagnostics;
using Jobs;

/// <summary>
/// Owns the actual <see cref="Process"/> for each running job so <see cref="JobService.PauseAsync"/>,
/// <see cref="JobService.ResumeAsync"/>, and cancellation (<see cref="ProcessRunner.RunAsync"/>'s own
/// finally, when whatever owned the process stopped it) all reach it without ever
/// holding a reference to the <see cref="Process"/> directly.
/// </summary>
public interface IJobProcessRegistry
{
    /// <summary>
    /// Register must come before pause or resume for a job id, and Unregister ends it; every call
    /// is keyed by JobId.
    /// </summary>
    void Register(JobId jobId, Process process);

    void Unregister(JobId jobId);

    /// <summary>
    /// Pause and resume report their outcome as a bool, so a caller checks the result rather than
    /// assuming the process was reached.
    /// </summary>
    bool TryPause(JobId jobId);

    bool TryResume(JobId jobId);
}
