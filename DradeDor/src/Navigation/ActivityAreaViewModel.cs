/*
 * Tracks open work regions for the shell and turns them into busy flags and a single ledger row.
 * Callers open a region with Begin and dispose the returned handle. Each open or close recomputes
 * state under a lock in Settle, which starts or stops the elapsed clock and posts the resulting
 * values to the UI dispatcher. The posted step renames the row, advances it when it is inactive,
 * or clears the ledger once nothing is open. Dispose releases the clock, the tracking and the
 * ledger together under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Motion;

namespace DradeDor.Navigation;

/// <summary>
/// The shell-side source of the activity ledger: while anything runs the ledger shows one
/// effort row named after the innermost open scope, with an elapsed timer running for the
/// whole busy interval. When the last scope closes the ledger is cleared.
///
/// Anyone may open a scope through <see cref="Begin"/>; the effort row follows the most
/// recently opened live scope, and the ledger clears only when the LAST one closes.
/// </summary>
public sealed class ActivityAreaViewModel : ObservableObject, IDisposable
{
    /// <summary>The effort row's idle text is one independent string — never a fragment of a longer sentence.</summary>
    private const string IdleRowTitle = "Working.";
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _time;
    private readonly ElapsedClock _elapsed;
    private readonly IDisposable? _tracking;
    /// <summary>
    /// The single row reused across busy intervals; Settle changes its title instead of adding
    /// rows.
    /// </summary>
    private readonly EffortRow _row = new(IdleRowTitle, EffortRowState.Waiting);
    private readonly object _gate = new();
    /// <summary>
    /// Holds the open scopes in the order they were opened, and the last one names the work.
    /// Closing a scope in the middle therefore leaves the shown name unchanged.
    /// </summary>
    private readonly List<Scope> _open = [];
    private DateTimeOffset? _busySince;
    private bool _isBusy;
    private string? _what;
    private bool _disposed;

    public ActivityAreaViewModel(
        IUiDispatcher dispatcher,
        TimeProvider? time = null,
        IMotionSettings? motion = null,
        IWorkInProgress? work = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
        Dispatcher = dispatcher;
        ReducedMotion = motion?.ReducedMotion ?? false;
        _time = time ?? TimeProvider.System;
        // Ticks go through the dispatcher so ElapsedText changes are raised in the shell's
        // dispatch context. _disposed is checked both before posting and when the post runs.
        _elapsed = new ElapsedClock(_time, () =>
        {
            if (_disposed) return;
            _dispatcher.Post(() =>
            {
                if (_disposed) return; // a tick queued behind Dispose must not notify
                OnPropertyChanged(nameof(ElapsedText));
            });
        });
        Ledger = new EffortLedgerViewModel(_time, motion);
        Ledger.Reset([_row]);
        // The maintenance work is tracked against the same ledger.
        _tracking = work?.Track(WorkKind.Maintenance, Ledger);
    }

    /// <summary>True while any effort is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    /// <summary>What the innermost active scope named, or null when idle.</summary>
    public string? What
    {
        get => _what;
        private set => SetProperty(ref _what, value);
    }

    /// <summary>The effort row's elapsed text.</summary>
    public string ElapsedText => _elapsed.Text;

    /// <summary>Whether reduced motion is on; resolved once from the motion settings.</summary>
    public bool ReducedMotion { get; }

    /// <summary>The shared ledger engine.</summary>
    public EffortLedgerViewModel Ledger { get; }

    /// <summary>The shell's dispatch context.</summary>
    internal IUiDispatcher Dispatcher { get; }

    /// <summary>
    /// Open a region while a slow piece of work starts, naming it; dispose the returned handle as
    /// it settles — any number may be open at once. The effort row names the most recently opened
    /// live region, so nested regions behave like a stack and a finished child lets the parent's
    /// work show again. The handle is disposable on any thread.
    /// </summary>
    public IDisposable Begin(string what)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(what);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var scope = new Scope(this, what);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Example: Begin("Load") then Begin("Save") gives [Load, Save] and What is "Save".
            // Disposing Save leaves [Load], and What shows "Load" again. Disposing Load empties
            // the list, which stops the clock and clears the ledger.
            _open.Add(scope);
            Settle();
        }
        return scope;
    }

    /// <summary>Stops the ticker and releases the ledger.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // A repeat call returns here, so the clock, tracking and ledger are each released only
            // once.
            if (_disposed) return;
            _disposed = true;
            _open.Clear();
            _elapsed.Dispose();
            _tracking?.Dispose();
            Ledger.Dispose();
        }
    }

    /// <summary>
    /// Reached only through Scope.Dispose. Remove matches by reference, because Scope does not
    /// override Equals.
    /// </summary>
    private void End(Scope scope)
    {
        lock (_gate)
        {
            if (_disposed) return; // a handle disposed post-shutdown is a no-op
            if (!_open.Remove(scope)) return; // disposed twice — idempotent: settle once per open
            Settle();
        }
    }

    /// <summary>Call only under <see cref="_gate"/> so the regions list can't change mid-settle.</summary>
    private void Settle()
    {
        var busy = _open.Count > 0;
        var what = busy ? _open[^1].What : null; // the most recent scope names the work
        // The first busy scope starts the elapsed ticker and records the busy-start time;
        // the last one out stops it.
        if (busy && _elapsed.Text is null)
        {
            // The clock and _busySince change only on these transitions, so a second scope opened
            // while the clock runs neither restarts the timer nor moves the start time.
            _elapsed.Start();
            _busySince = _time.GetUtcNow();
        }
        else if (!busy && _elapsed.Text is not null)
        {
            _elapsed.Stop();
            _busySince = null;
        }
        // Read the start time HERE, under the gate — the post only carries values.
        var since = _busySince;
        // busy, what and since are captured as locals, so the posted work applies the state as of
        // this Settle even if the list changes before it runs.
        _dispatcher.Post(() =>
        {
            if (_disposed) return; // work queued behind Dispose must not touch the ledger
            IsBusy = busy;
            What = what;
            // While busy, what is never null because Begin rejects blank names; this check only
            // narrows the type.
            if (busy && what is not null)
            {
                _row.Title = what;
                // An inactive row is advanced, stamped with the ticker's start.
                if (!_row.IsActive) Ledger.Advance(0, since);
            }
            else if (!busy)
            {
                Ledger.Clear(); // the list is empty after the last finish
            }
        });
    }

    /// <summary>Returned by <see cref="Begin"/>; closing is idempotent per scope.</summary>
    private sealed class Scope(ActivityAreaViewModel owner, string what) : IDisposable
    {
        private ActivityAreaViewModel? _owner = owner;
        public string What { get; } = what;

        /// <summary>
        /// Interlocked.Exchange gives the owner to the first Dispose call only, so repeated or
        /// concurrent disposals reach End once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.End(this);
    }
}
