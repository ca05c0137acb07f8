/*
 * Serves IJobApi from this process: a submit looks up the runner registered for the request's
 * kind and admits it to the job service, which runs it and keeps its state; every other call reads
 * or steers the job service directly.
 */
using Calletec.Core.Capabilities;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transport;

public sealed class LocalJobApi : IJobApi, IExecutionBackend
{
    /// <summary>
    /// This machine: trains and renders, costs nothing per second, takes any payload, runs as
    /// long as the job needs, and nothing leaves the owner's machine.
    /// </summary>
    public static BackendDeclaration Declared { get; } = new()
    {
        BackendId = "local",
        Capabilities = new HashSet<Capability> { Capability.TrainAdapter, Capability.RenderImage },
        Cost = BackendCost.PerSecond(0m),
        Limits = new BackendLimits(),
        Privacy = PrivacyPosture.NeverLeavesTheOwnersMachine,
    };

    public BackendDeclaration Declaration => Declared;

    private readonly IJobService _jobs;
    private readonly IJobRunnerRegistry _runners;

    public LocalJobApi(IJobService jobs, IJobRunnerRegistry runners)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(runners);
        _jobs = jobs;
        _runners = runners;
    }

    /// <summary>A kind no runner is registered for is refused before anything is admitted.</summary>
    public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!_runners.TryGet(request.Kind, out var runner))
        {
            return Task.FromException<JobId>(new InvalidOperationException(
                $"No runner is registered for job kind '{request.Kind}'."));
        }

        var id = _jobs.Submit(new JobSubmission(request.Kind, context => runner(request, context, context.CancellationToken))
        {
            Parameters = request.Parameters,
        });
        return Task.FromResult(id);
    }

    public Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult<JobSnapshot?>(_jobs.GetStatus(id));

    public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_jobs.List());

    public IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, CancellationToken cancellationToken = default)
        => _jobs.WatchProgress(id, cancellationToken);

    public Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult(_jobs.Cancel(id));

    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
        => _jobs.PauseAsync(id, cancellationToken);

    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
        => _jobs.ResumeAsync(id, cancellationToken);
}
