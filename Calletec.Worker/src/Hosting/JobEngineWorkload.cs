/*
 * The worker's workload as the job engine sees it: unfinished work is any job the engine lists
 * whose state is not terminal.
 */
using Calletec.Infrastructure.Jobs;

namespace Calletec.Worker.Hosting;

public sealed class JobEngineWorkload : IWorkerWorkload
{
    private readonly Func<IJobService> _jobs;

    public JobEngineWorkload(IJobService jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        _jobs = () => jobs;
    }

    /// <summary>Reads the engine from <paramref name="jobs"/> on every question, so it may be made late.</summary>
    public JobEngineWorkload(Func<IJobService> jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        _jobs = jobs;
    }

    public bool HoldsUnfinishedWork() => _jobs().List().Any(job => !job.State.IsTerminal());
}
