namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// Admits supervised work and reads back how it ended. Progress and outcome are
/// written through a journal, and any number of wrappers can watch or cancel the
/// same job.
/// </summary>
public interface IJobService
{
    /// <summary>Admit work and return its identifier; the work itself then runs on its own.</summary>
    JobId Submit(JobSubmission submission);

    /// <summary>Where a job is in its life, and how far along it is.</summary>
    JobSnapshot GetStatus(JobId id);

    /// <summary>Every job the journal knows, for a wrapper that reconnects.</summary>
    IReadOnlyList<JobSnapshot> List();

    /// <summary>
    /// How a job is going. Observable — a UI animates off it — but never an
    /// authority to retry the work or to arm the next stage, which is decided by
    /// the job finishing and then the caller deciding explicitly.
    /// </summary>
    IAsyncEnumerable<JobProgress> WatchProgress(JobId id, CancellationToken cancellationToken = default);

    /// <summary>Stop a running job; true when it was running to be stopped.</summary>
    bool Cancel(JobId id);

    /// <summary>
    /// Ask a controllable job to stop at its next checkpoint boundary and keep a
    /// future owner command asking it to continue. The snapshot still remains
    /// running until its child footprint has actually released.
    /// </summary>
    Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default);

    /// <summary>Explicitly ask a paused controllable job to continue.</summary>
    Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether this service's cancellation *request* must be followed by its
    /// process's exit. A service that flushes an end boundary while handling the
    /// request may say so here; others keep the default of false.
    /// </summary>
    bool OwesTheJournalAJobsEnd => false;
}
