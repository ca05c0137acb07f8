/*
 * Submits a job to the worker of the current folder, launching one when none serves and waiting
 * for it to answer within the connect timeout. The entitlement gate is asked before anything
 * starts. A lock held by a process that does not answer, or by a worker this user may not reach,
 * is refused with the owner's sentence. Classify asks the worker about a known job and falls
 * back on the journal when no worker answers.
 */
using Calletec.Core.Licensing;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Client;

public sealed partial class WorkerLaunchOrAttach : IWorkerLaunchOrAttach
{
    /// <summary>How long a launched worker has to answer on its pipe.</summary>
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long an advertised worker has to answer before it counts as not serving.</summary>
    public static readonly TimeSpan DefaultAdvertisedProbeTimeout = TimeSpan.FromSeconds(2);

    private static readonly TimeSpan ConnectRetry = TimeSpan.FromMilliseconds(250);

    private readonly IWorkerHostOptionsSource _options;
    private readonly IWorkerLauncher _launcher;
    private readonly IJobJournal _journal;
    private readonly IEntitlementGate _gate;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _probeTimeout;

    /// <summary>Turns a request into the one submitted (shipping its training set where that applies).</summary>
    private Func<JobRequest, IProgress<JobProgress>?, CancellationToken, Task<JobRequest>>? _prepare;

    public WorkerLaunchOrAttach(
        IWorkerHostOptionsSource options,
        IWorkerLauncher launcher,
        IJobJournal journal,
        IEntitlementGate gate,
        TimeSpan connectTimeout,
        TimeSpan advertisedProbeTimeout)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(gate);
        _options = options;
        _launcher = launcher;
        _journal = journal;
        _gate = gate;
        _connectTimeout = connectTimeout;
        _probeTimeout = advertisedProbeTimeout;
    }

    public Task<JobId> BeginPassageAsync(JobRequest request, CancellationToken cancellationToken)
        => BeginPassageAsync(request, null, cancellationToken);

    public async Task<JobId> BeginPassageAsync(
        JobRequest request,
        IProgress<JobProgress>? shipping,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var decision = _gate.EvaluateJob(request.Kind);
        if (!decision.IsAllowed)
            throw new InvalidOperationException(decision.Message);

        var submitted = _prepare is null ? request : await _prepare(request, shipping, cancellationToken).ConfigureAwait(false);
        var options = await _options.ForNewWorkAsync(cancellationToken).ConfigureAwait(false);
        var client = await AttachOrLaunchAsync(options, cancellationToken).ConfigureAwait(false);
        await using (client.ConfigureAwait(false))
            return await client.Api.SubmitAsync(submitted, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ReAttachResult> ClassifyAsync(JobId job, CancellationToken cancellationToken)
    {
        var options = _options.Reach();
        var reached = await WorkerClient.ReachAsync(options.LockPath, _probeTimeout, cancellationToken).ConfigureAwait(false);
        var journalled = _journal.StateOf(job) is { Unreadable: false, Value: { } found } ? found : null;
        if (reached.Client is { } client)
        {
            await using (client.ConfigureAwait(false))
            {
                var live = await client.Api.GetStatusAsync(job, cancellationToken).ConfigureAwait(false);
                if (live is not null)
                    return new ReAttachResult(live.State.IsTerminal() ? ReAttachState.Finished : ReAttachState.Running, live, journalled);
            }

            // The worker answers but no longer knows the job.
            return journalled is null
                ? new ReAttachResult(ReAttachState.NotFound)
                : new ReAttachResult(journalled.IsTerminal ? ReAttachState.Finished : ReAttachState.Missing, null, journalled);
        }

        if (journalled is null)
            return new ReAttachResult(ReAttachState.NotFound, null, null, reached.Why);
        if (journalled.IsTerminal)
            return new ReAttachResult(ReAttachState.Finished, null, journalled, reached.Why);

        // An open job whose worker still stands but does not answer may still be running.
        var info = WorkerClient.TryReadInfo(options.LockPath);
        var alive = info is not null && !WorkerClient.HasOutlivedItsWorker(info);
        return new ReAttachResult(alive ? ReAttachState.Running : ReAttachState.Missing, null, journalled, reached.Why);
    }

    private async Task<NamedPipeJobClient> AttachOrLaunchAsync(WorkerHostOptions options, CancellationToken cancellationToken)
    {
        var reached = await WorkerClient.ReachAsync(options.LockPath, _probeTimeout, cancellationToken).ConfigureAwait(false);
        if (reached.Client is { } serving)
            return serving;

        var info = WorkerClient.TryReadInfo(options.LockPath);
        WorkerClient.ThrowIfRefused(reached.Why, info?.Pid ?? 0);
        if (info is not null && !WorkerClient.HasOutlivedItsWorker(info))
            throw new WorkerNotServingException(info, _probeTimeout);

        await _launcher.LaunchAsync(options.PipeName, options.LockPath, cancellationToken).ConfigureAwait(false);
        var deadline = DateTimeOffset.UtcNow + _connectTimeout;
        while (true)
        {
            var left = deadline - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero)
                throw new WorkerUnreachableException(options.PipeName, _connectTimeout);
            var attempt = await WorkerClient.ReachAsync(options.LockPath, left < _probeTimeout ? left : _probeTimeout, cancellationToken)
                .ConfigureAwait(false);
            if (attempt.Client is { } launched)
                return launched;
            WorkerClient.ThrowIfRefused(attempt.Why, WorkerClient.TryReadInfo(options.LockPath)?.Pid ?? 0);
            await Task.Delay(ConnectRetry, cancellationToken).ConfigureAwait(false);
        }
    }
}
