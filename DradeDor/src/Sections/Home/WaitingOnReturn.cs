/*
 * Defines the waiting-on-return report and the machinery that produces it. WaitingOnReturnReader
 * listens to the wizard draft, the chosen version, the passage record store and the RunsClassified
 * broadcast. On each signal it recomputes a report on the UI thread and raises Changed only when
 * the new report differs by value from the held one. RunsClassified fans a job's re-attach
 * classification out to its listeners on a thread-pool thread, isolating each listener's failure.
 * The reader keeps only completed finishes, remembering the finish time and job so a later Read
 * can match them against the passage record; Dispose unsubscribes everything and turns queued work
 * into a no-op.
 */
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.NewLikeness;
using DradeDor.Wizard;
using Calletec.Infrastructure.Jobs;
using Calletec.Worker.Client;
using Microsoft.Extensions.Logging;

namespace DradeDor.Sections.Home;

/// <summary>
/// The held fact Home reads for its waiting row: the current report, its change notification, and the invitation to read it again.
/// </summary>
public interface IWaitingOnReturn
{
    /// <summary>
    /// Raised after Current has been replaced; listeners read Current rather than expecting the
    /// report in the arguments.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Null when nothing waits.
    /// </summary>
    WaitingOnReturn? Current { get; }

    /// <summary>
    /// The default body does nothing, so a source that does not implement it makes
    /// HomeViewModel.Shown a no-op; WaitingOnReturnReader supplies a real re-read.
    /// </summary>
    void ReadAgain()
    {
    }
}

/// <summary>
/// What the machine did while the operator was away.
/// </summary>
/// <remarks>
/// A named held report, computed at return time and held until Home is entered — never the passage the operator just crossed: the wizard's exits are deliberately silent, so a thing said as it happened would double in the place it is said. Computed by <see cref="WaitingOnReturnReader"/>.
/// <para>Record-shaped so the view model's change detection is value equality against its held copy.</para>
/// </remarks>
public abstract record WaitingOnReturn;

/// <summary>
/// Training finished while the runtime worked in the background — a terminal state this run's own journal reported. The line above Home's own: <c>X finished training at 14:32</c>.
/// </summary>
/// <param name="LikenessName">The run's own <see cref="TrainingRequest.LikenessName"/> — the operator's own words.</param>
/// <param name="FinishedAt">When the run ended: the producer's own timestamp (<c>JobSnapshot.CompletedUtc</c> under a live attach, the journal's newest record when only the journal had the run), rendered in the machine's local time.</param>
/// <param name="FirstPictureReady">The run passed the first-picture tripwire: training proved it was working, and past a delivered interruption this read is the truth — the derived best never moves by itself, so the fact itself does. Decides the line's second tone.</param>
public sealed record TrainingFinishedWhileAway(string LikenessName, DateTimeOffset FinishedAt, bool FirstPictureReady)
    : WaitingOnReturn;

/// <summary>
/// Photographs wait in New likeness's second step — its accumulation ran away: no run active, a project open, and the accumulation's moment recorded. Never under a running job: the operator cannot reach the step with one active, so a live run satisfies the row outright.
/// </summary>
/// <param name="Count">The open project's included photographs — <see cref="IWizardProjectDraft.IncludedCount"/>, the same count the step displays.</param>
/// <param name="StoppedOn">Where the operator's work last settled, spelled the way <c>ShellView</c>'s first-run invitation spells it (<c>new-likeness</c> names the step): the step's own record raises the fact for this too.</param>
public sealed record PhotographsWaiting(int Count, string? StoppedOn) : WaitingOnReturn;

/// <summary>
/// The downward, in-process channel from a classification — the single crossing that learns what a fresh attach's classification answered: the one
/// place the running window hears not merely "run state changed" (<see cref="IRunState.Changed"/>, which fires in every recovery mode and carries no cause) but
/// that this very attach's <see cref="ReAttachResult"/> named the producer's own terminal statement on the wire — the finished state and its timestamp, which
/// nothing downstream of the mode → run-state projection can recover.
/// </summary>
/// <remarks>
/// Nobody calls a method on anyone here: <see cref="ResultWatcher"/> <see cref="Tell"/>s after it has marked the job's return open, and every
/// listener does whatever reacting it needs — the same shape as <see cref="RunStateStore"/>'s own notification, which it complements rather than replaces.
/// Singleton: one per process, injected into the watcher and into whoever notices.
/// </remarks>
public sealed class RunsClassified
{
    /// <summary>
    /// Optional: without a logger, a listener's exception is still caught, just not written.
    /// </summary>
    private readonly ILogger? _logger;
    /// <summary>
    /// Receives the work that calls every listener, and so decides the thread the listeners run on.
    /// </summary>
    private readonly Action<Action> _raiseOn;

    /// <param name="logger">Receives the fault a listener severs the chain with — <b>never</b> the one the operator's retry keeps from looking like one.</param>
    /// <param name="raiseOn">
    /// Where listeners are raised: the watcher's own thread pool thread by default, which is where the classification arrives — a listener that belongs on the UI thread marshals itself.
    /// Injectable so a test raises on the thread it asked from.
    /// </param>
    public RunsClassified(ILogger? logger = null, Action<Action>? raiseOn = null)
    {
        _logger = logger;
        // The default queues the listener loop onto the thread pool, passing it as the state
        // argument so the static lambda captures nothing. Tell therefore returns before any
        // listener runs.
        _raiseOn = raiseOn ?? (raise => ThreadPool.QueueUserWorkItem(static state => ((Action)state!).Invoke(), raise));
    }

    /// <summary>
    /// Raised once per telling, on the thread <c>raiseOn</c> names; each listener picks out the results it cares about.
    /// </summary>
    public event EventHandler<RunClassifiedEventArgs>? Classified;

    /// <summary>
    /// Told once the return mechanism has marked the job's return open: an event nobody receives is free from out here, so the mechanism
    /// pays only for tellings somebody asked for.
    /// </summary>
    public void Tell(JobId job, ReAttachResult result)
    {
        // A null result is rejected synchronously, on the caller's thread, before anything is
        // queued.
        ArgumentNullException.ThrowIfNull(result);

        // Copying the delegate fixes the listener set at telling time: handlers added or removed
        // after this line do not change who receives this result.
        var listeners = Classified;
        // With no listeners, nothing is allocated or queued.
        if (listeners is null)
        {
            return;
        }

        // One argument instance is shared by every listener of this telling.
        var told = new RunClassifiedEventArgs(job, result);
        _raiseOn(() =>
        {
            // One listener's failure severs the rest from a remount alone (InvocationList): the later listeners still want
            // the answer, and the earlier ones have already done their work. The fault is written, not dropped — a chain that dies silently looks exactly
            // like one of the retries that dying chain exists to write.
            foreach (var listener in listeners.GetInvocationList().Cast<EventHandler<RunClassifiedEventArgs>>())
            {
                // Each listener is called on its own from the invocation list, so one that throws
                // does not stop the ones after it; the loop simply moves on.
                try
                {
                    listener(this, told);
                }
                catch (Exception ex)
                {
                    if (_logger is not null)
                    {
                        // The job is logged in its ToString form; with no logger the fault is
                        // swallowed.
                        LogListenerFault(_logger, job.ToString(), ex);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Written outside every batch on purpose, like <c>RecoveryCoordinator.LogSnapshotPersistFailure</c>: a run-specific
    /// answer fans out one retry chain per discovered run, and a per-run fault is neither a startup-once nor a per-Likenes-store one — the per-run retry's
    /// own guard is that <b>refresh</b> producing this code, so the guard cannot promise it, and an unreachable store's reads also fault beneath buckets apiece.
    /// Telemetry dedupes by fingerprint; this written line is the forensic copy the telemetry cap could otherwise lose — the failure caused it.
    /// </summary>
    private static readonly Action<ILogger, string, Exception> LogListenerFault =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(3235, nameof(RunsClassified)),
            "A listener to the classification of job {Job} failed; the run state's answer is unchanged.");
}

/// <summary>What <see cref="RunsClassified.Classified"/> carries: the job the attach was about, and the producer's own statement on it (the top-level <see cref="ReAttachState.Attached"/> arm's live snapshot or journal-only fallback).</summary>
public sealed class RunClassifiedEventArgs(JobId job, ReAttachResult result) : EventArgs
{
    public JobId Job { get; } = job;

    /// <summary>Never in <see cref="ReAttachState.UnreachableOpenStale"/>: reachability removed the last stated terminal state before the attach was read.</summary>
    public ReAttachResult Result { get; } = result;
}

/// <summary>
/// The operator's immediate moments as a held fact: training that finished while away, and photographs waiting in New likeness's second step.
/// </summary>
/// <remarks>
/// One owner, not two row builders in <c>HomeView</c> — which would compute the same fact twice. Three lifetimes for three sources — the fact the row displays survives on exactly one, which event handler removal cannot express against a singleton:
/// <list type="bullet">
/// <item><description>The run grain rides <see cref="RunsClassified"/>: <b>singleton</b>, so its handler is removed here on dispose — plus a disposed check, which unsubscription does not imply once a chain is mid-flight. The capture it leaves is advisory only: it is the one moment a terminal state arrived at this object <i>while the shell was shut</i> (training's return crossings are withheld, so the ordinary paths say nothing) — and the xmin rewind means a finish during the withheld crossing re-arrives on a later attach, when the window is showing again.</description></item>
/// <item><description>The two others ride plain <b>singleton</b> draft/likeness CLR events: removed on dispose too — the startup-derived same-name make-newer confirmation raises the likeness fact from this constructor's own terminal line, constructed wherever a first-run continuation qualifies, which is every app start on every platform with a recorded passage (<see cref="ShellViewModel"/>, <c>//src/DradeDor</c>).</description></item>
/// <item><description>The passage record store is likewise a singleton with an event now (it stopped being reachable only through a per-open shell view). RECOVERY-DEFERRED-ONLY deletion and the settled-away step write raise it for the same-version cases the likeness fact cannot follow.</description></item>
/// </list>
/// Every update marshals to the UI thread, and every piece of the fact's own state lands on that one thread — the passage / likeness checkpoints included, so the one reader is unreachable once disposed:
/// <see cref="IPassageRecordStore.CheckpointTerminalRecordAsync"/> is awaited by <see cref="ReturnMechanism.OnJobsSnapshot"/> before it reports a settled away and
/// before <see cref="ResultsPageHandling"/> hands the final settle off, and <see cref="ReturnMechanism.RestartOverlappedReattachIfWindowIsShowing">its stop-time own read</see>
/// waits for that same crossing to finish before reporting away: the record row may form
/// for a run that ended while the window was showing, landing exactly as <see cref="ShellWindow"/> raises <c>Closed</c>, and the return home the frozen-return overlap leaves
/// to persistence fires the same way — while a strong <see cref="RunsClassified"/>
/// handler held past <c>Closed</c> would keep reacting into the disposed viewmodel behind <c>Home</c>.
/// </remarks>
public sealed class WaitingOnReturnReader : IWaitingOnReturn, IDisposable
{
    /// <summary>
    /// The reader's one required dependency: every report change is applied through it.
    /// </summary>
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Each source below is optional. A missing source only removes the facts it would supply, and
    /// Dispose unsubscribes exactly the sources that were subscribed.
    /// </summary>
    private readonly IWizardProjectDraft? _draft;
    private readonly IChosenVersion? _versions;
    private readonly IPassageRecordStore? _records;
    private readonly ILikenessIdentityStore? _identity;
    private readonly RunsClassified? _classified;

    /// <summary>
    /// _finishedAt and _finishedJob are set together, on the UI thread, by the classification
    /// handler and never cleared. Read turns them into a training report only while the passage
    /// record names the same job.
    /// </summary>
    private DateTimeOffset? _finishedAt;
    private JobId? _finishedJob;
    /// <summary>
    /// The report last published; each fresh Read is compared by value against it.
    /// </summary>
    private WaitingOnReturn? _current;
    /// <summary>
    /// Set first in Dispose and checked on both sides of the classification hop, so work queued
    /// before disposal changes nothing after it.
    /// </summary>
    private bool _disposed;

    /// <param name="draft">The open wizard project — <c>null</c> when the shell opened none.</param>
    /// <param name="versions">The chosen Version — its <b>null</b> is the one fact making the second row valid: not because working sets keep a chosen Version's payload (they do), but because Result Activation replaces <c>likeness/works</c> with the new set before liveness verification and then clears the chosen pointer, and its purge of the abandoned previous working set runs best-effort outside the transaction.</param>
    /// <param name="records">The passage record — its absence, combined with the draft's content under <b>no</b> active run, is the <c>StopLine</c> shape one level down: the accumulation stopped, and said nothing then.</param>
    /// <param name="identity">The likeness identity — the draft's display name when an active online run exists.</param>
    public WaitingOnReturnReader(IUiDispatcher ui,
        IWizardProjectDraft? draft = null,
        IChosenVersion? versions = null,
        IPassageRecordStore? records = null,
        ILikenessIdentityStore? identity = null,
        RunsClassified? classified = null,
        IRunState? runs = null)
    {
        // A null dispatcher is rejected before any subscription is made, so a failed construction
        // leaves no handler attached to the sources.
        ArgumentNullException.ThrowIfNull(ui);
        _ui = ui;
        _draft = draft;
        _versions = versions;
        _records = records;
        _identity = identity;
        _classified = classified;

        // Subscriptions come before the first Read so a change raised after that point is not
        // missed; every route below ends in Refresh on the UI thread.
        if (_draft is not null)
        {
            _draft.Changed += OnFactChanged;
            // The event form the wizard's own StepChanged rides: the derived photograph fact changes on the export's success bit and the draft's clear, neither of which raises Changed.
            _draft.PhotographsStepChanged += OnFactChanged;
        }

        if (_versions is not null)
        {
            _versions.Changed += OnFactChanged;
        }

        if (_records is not null)
        {
            _records.Changed += OnFactChanged;
        }

        if (_classified is not null)
        {
            // Classification results get their own handler because they carry the finish time,
            // which none of the other sources expose.
            _classified.Classified += OnClassified;
        }

        // The initial report is computed synchronously on the constructing thread without raising
        // Changed; consumers read Current after construction.
        _current = Read();

        // Only a stored passage record can make this reader read identity while idle: the shell constructs it
        // before the startup reconciliation below can raise a record write or record settlements
        // (AggregatedRunState.Startup), and a construct-time Connect can fault with the
        // runtime still idle — ConfirmAsync is the read that actually learns whether one is active (RunStartup).
        // A fault here never surfaces as an update: the next record change, classification, or RunState tell reads again.
        if (runs is not null && _records?.Current is not null)
        {
            // Fire-and-forget. The continuation runs only when ConfirmAsync faults, and reading
            // its Exception marks the fault observed, so it is not reported as an unobserved task
            // exception.
            _ = runs.ConfirmAsync().ContinueWith(
                static asked => asked.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Raised on the UI thread, and only after _current has changed by value.
    /// </summary>
    public event EventHandler? Changed;

    public WaitingOnReturn? Current => _current;

    /// <summary>
    /// Home's entry point — the same call this reader makes on its own events, and the view model's invitation to re-read a fact it holds on its own. Marshaled and deduplicated like the events being its whole content.
    /// </summary>
    public void ReadAgain() => OnUi(Refresh);

    /// <summary>
    /// Sets the flag before unsubscribing, so a handler already running on another thread, or a hop
    /// already posted, sees it and returns.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;

        if (_draft is not null)
        {
            _draft.Changed -= OnFactChanged;
            _draft.PhotographsStepChanged -= OnFactChanged;
        }

        if (_versions is not null)
        {
            _versions.Changed -= OnFactChanged;
        }

        if (_records is not null)
        {
            _records.Changed -= OnFactChanged;
        }

        // The leak this lifetime model exists to foreclose: RunsClassified is the one singleton this reader listens to.
        if (_classified is not null)
        {
            _classified.Classified -= OnClassified;
        }
    }

    /// <summary>
    /// All non-classification sources share this handler. They carry no data of their own, so the
    /// reaction is always a full re-read.
    /// </summary>
    private void OnFactChanged(object? sender, EventArgs e) => OnUi(Refresh);

    /// <summary>
    /// Can run on a thread-pool thread, which is RunsClassified's default. It only filters and
    /// extracts values there, leaving every state write to the UI-thread hop below.
    /// </summary>
    private void OnClassified(object? sender, RunClassifiedEventArgs e)
    {
        // First check: a disposed reader drops the telling before any filtering.
        if (_disposed)
        {
            return;
        }

        // Only the producer's own attached statement is a fact about away: ReAttachState.Attached, and live being
        // a completed snapshot (or the journal naming one when the router could not read it).
        if (e.Result is not (
            { State: ReAttachState.Attached, Live.State: JobState.Succeeded } or
            { State: ReAttachState.Attached, FromJournal.State: JobState.Succeeded, Live: null }))
        {
            // Anything else, including an attached result whose state is not Completed, leaves the
            // held finish untouched.
            return;
        }

        // The producer's own timestamp where it stated one — the live snapshot's, or the journal's newest record (which CheckpointStateAsync names
        // when it just appended the terminal event); without either there is no finish to report.
        if ((e.Result.Live?.CompletedUtc ?? e.Result.FromJournal?.LastEventUtc) is not { } finishedAt)
        {
            // Example: a live snapshot with CompletedUtc set wins. A live snapshot without one
            // falls back to the journal's LastEventUtc, and if both are null the telling is
            // dropped.
            return;
        }

        // Raised from ReturnMechanism.OnJobsSnapshot, which awaits the record checkpointing this line forms, and
        // ResultsPageHandling, whose checkpoint finishes before the handler-prevention Task returns that lets the
        // listener stop the run state next and report the work's own outcome second — the same
        // IPassageRecordStore.CheckpointTerminalRecordAsync contract the LastSettled line already rides.
        // Awaited before the frozen-return overlap persists HomeExited, so the
        // RestartOverlappedReattachIfWindowIsShowing comment's register/finish contract holds with the row set.
        // A catalog store marshals the fact's own state itself (its Changed raises on the early thread pool
        // thread the bounds synchronization Post waits on — see its own type comment), and a LIVE
        // machine-Running's "training is working" line reads the run state from there.
        var job = e.Job;
        // The finish time and job are held in locals, so the posted work does not depend on the
        // event arguments.
        _ui.Post(() =>
        {
            // At enqueue time only: the hop always runs to completion (IUiDispatcher contract), so the state assignments
            // inside Refresh must — or they write Current on a disposed viewmodel's behalf.
            if (_disposed)
            {
                return;
            }

            // Overwrites any earlier finish, so only the latest classified completion is
            // remembered.
            _finishedAt = finishedAt;
            _finishedJob = job;
            // Refresh then decides whether this finish becomes the displayed report; that needs a
            // record naming this job and a named likeness.
            Refresh();
        });
    }

    /// <summary>
    /// Runs inline when already on the UI thread, so a caller there sees Current updated on return;
    /// otherwise the work is queued and runs later.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_ui.CheckAccess())
        {
            action();
            return;
        }

        _ui.Post(action);
    }

    private void Refresh()
    {
        // Guards direct calls; the hop in OnClassified checks separately because it writes fields
        // before calling here.
        if (_disposed)
        {
            return;
        }

        // The whole fact is recomputed from every source each time, so only the state at the
        // moment of the read matters, not the order in which events arrived.
        var next = Read();

        // Raised only when the fact changes: every source event fires on the UI thread, in clusters (one Replace crossing can fire
        // Changed and PhotographsStepChanged back to back), and firing per event would wake ShellWindow's
        // raise-path read cluster after cluster. The draft's per-save snapshot publish travels on PhotographsStepChanged alone,
        // so a firing that changed neither the fact nor anything the consumer reads stays silent; training's finishing lines died
        // with the v1 distillation ceremony.
        if (Equals(next, _current))
        {
            // Record value equality does the comparison. A new PhotographsWaiting(4, "x") against
            // a held PhotographsWaiting(4, "x") is equal and stays silent, while a count change
            // from 4 to 5 replaces the report and raises Changed. Null against null is also
            // silent.
            return;
        }

        _current = next;
        // Raised on the UI thread after _current is updated, so a listener reading Current sees
        // the new report.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private WaitingOnReturn? Read()
    {
        // The record is read once and used by both branches, so both judge the same snapshot.
        var record = _records?.Current;

        // Training wins: a finished run is the one piece of work the product was waiting for, whatever else reads as waiting.
        // The finish acts only on the record that names its run: a resumed accumulation's
        // record belongs to another run, and an accumulation finishing — pure machine time, never the operator's
        // save — is not the return a named interruption anticipated.
        if (_finishedAt is { } finishedAt && record is not null && record.JobId == _finishedJob)
        {
            // The name comes from the identity store at read time. A missing store, identity or
            // empty name gives no training report, and control falls through to the photograph
            // branch, which also returns nothing because a record exists.
            var name = _identity?.Current?.Name;
            if (name is { Length: > 0 })
            {
                return new TrainingFinishedWhileAway(name, finishedAt, FirstPictureReady: false);
            }
            // A drafted likeness's first program still writes its terminal line at identity removal and V1 cleanup,
            // but Home speaks only the a named likeness's training result.
        }

        // The whole row demands no active run: "no run active" is checked, never append work before touching the journal.
        // A marked same-name refresh's first transition flips the signal still Successful with the
        // residue still in place — one turn's window, then the row reads absent with the accumulation draining behind it.
        if (_draft is { IncludedCount: > 0 } draft && record is null)
        {
            // The registry's own question: the draft's projection failing to
            // read draws no claim to the operator — the shell's first-run invitation makes the same one-click-apart promise
            // this row can no longer keep.
            if (_records?.IsUnreadable != true)
            {
                // An online Progressing accumulation's in-memory controller owns both steps, without rewriting the draft's
                // StepSignal, and the realized update never replaces `likeness/works` — the working set it first
                // displayed stays on disk even for a first-time likeness. So a
                // reachable store condition alone cannot distinguish "resume from here" from "your photographs are ready",
                // and settled-away via StoppedOn would mislabel that running trough too: an active accumulation for this
                // attach is whenever no chosen Version stands — ActivateResultAsync clears the pointer in the same
                // transaction that replaces the files, this probe's own known staleness direction.
                // The finish crossing's own return does not position New likeness this way: it
                // reaches its record-forming handler (its
                // CheckpointTerminalRecordAsync resolves the record first), whereas a
                // GPU-locked phase-boundary return withholds the crossing entirely and waits on the same reattach
                // gate Training's finishing line waits on. Its positioned state remains the k=1 / no-mode away
                // branch, where Apply's candidate-consequence persistence and the next-attach return run.
                if (_versions?.Current is null)
                {
                    // The passage.step, and ShellView.ToMode's own spelling for its first-run invitation:
                    // "new-likeness" names the step. NewLikenessViewModel's own rule:
                    // null when the step is unreadable — the invitation then stays silent about it.
                    var step = NewLikenessViewModel.ReadStep(draft.PhotographsStep)?.ToString();

                    // Reached only when all of these hold: at least one photograph is included,
                    // there is no passage record, the record store is absent or readable, and no
                    // chosen version stands. Example: five included photographs under those
                    // conditions give PhotographsWaiting(5, step), where step is null when the
                    // draft's step cannot be read.
                    return new PhotographsWaiting(draft.IncludedCount, step);
                }
            }
        }

        // Null covers everything else, including an empty draft, a record whose job has no
        // matching finish, and any chosen version standing.
        return null;
    }
}
