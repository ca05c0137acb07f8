/*
 * Tracks whether a training run is going for this window. Screens take holds, and any hold makes
 * Presence read Held whatever was learned. ConfirmAsync asks the worker's job list to learn
 * whether a run is left going with no hold here. Holds and the learned presence share one lock,
 * and Changed is raised outside it. IsOverAsync tries the job record before asking the worker.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Transport;

namespace DradeDor.Navigation;

/// <summary>The one run-in-flight service of this window: counts holds, and asks the worker and
/// the job record what is really going.</summary>
public sealed class RunInFlight(IJobApi? jobs = null, IJobJournal? journal = null) : IRunInFlight
{
    private readonly object _gate = new();
    private int _holds;
    private RunPresence _learned = RunPresence.None;

    public RunPresence Presence
    {
        // With a hold out, a run learned as LeftGoing still reads Held.
        get { lock (_gate) { return _holds > 0 ? RunPresence.Held : _learned; } }
    }

    public int Holds { get { lock (_gate) { return _holds; } } }

    public event EventHandler? Changed;

    public IDisposable Hold()
    {
        lock (_gate) { _holds++; }
        Changed?.Invoke(this, EventArgs.Empty);
        return new Release(this);
    }

    public async Task<RunPresence> ConfirmAsync()
    {
        // A run going with no hold here is one this window does not follow.
        bool going = await WorkerHoldsWorkAsync(CancellationToken.None).ConfigureAwait(false);
        // Presence is read before and after the update so Changed fires only on a visible move;
        // while holds are out, a new learned value raises nothing.
        RunPresence before = Presence;
        lock (_gate) { _learned = going ? RunPresence.LeftGoing : RunPresence.None; }
        RunPresence now = Presence;
        if (now != before)
            Changed?.Invoke(this, EventArgs.Empty);
        return now;
    }

    public async Task<bool> WorkerHoldsWorkAsync(CancellationToken cancellationToken)
    {
        // Without a job API the worker counts as holding no work.
        if (jobs is null)
            return false;
        IReadOnlyList<JobSnapshot> listed = await jobs.ListAsync(cancellationToken).ConfigureAwait(false);
        return listed.Any(job => !job.State.IsTerminal());
    }

    public async Task<bool> IsOverAsync(JobId id, CancellationToken cancellationToken)
    {
        // A readable terminal record answers without a call to the worker.
        if (journal?.StateOf(id) is { Unreadable: false, Value: { } recorded } && recorded.IsTerminal)
            return true;
        if (jobs is null)
            return false;
        JobSnapshot? snapshot = await jobs.GetStatusAsync(id, cancellationToken).ConfigureAwait(false);
        return snapshot is not null && snapshot.State.IsTerminal();
    }

    private sealed class Release(RunInFlight owner) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Only the first Dispose releases, so disposing twice cannot take the count below the
            // holds given.
            if (Interlocked.Exchange(ref _done, 1) != 0)
                return;
            lock (owner._gate) { owner._holds--; }
            owner.Changed?.Invoke(owner, EventArgs.Empty);
        }
    }
}
