namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// What running work sees of its job: its id, its request, its token, its pause barrier and a
/// way to report progress.
/// </summary>
public interface IJobContext
{
    JobId JobId { get; }

    JobRequest Request { get; }

    CancellationToken CancellationToken { get; }

    JobPause Pause { get; }

    void Report(JobProgress progress);
}
