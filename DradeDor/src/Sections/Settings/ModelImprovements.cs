/*
 * Keeps the settings page's single model-improvements line and runs all of its work through one
 * background pump. Public actions such as the switch, pause, resume and go-ahead, along with
 * timers and changes in run or work state, only change flags under `_gate` and call Kick. Kick
 * starts PumpAsync on the thread pool, or asks a running pump for one more pass. Each pass of
 * StepAsync reads the service, checks if one is due, and picks the first offer among the features.
 * It then either publishes a holding line or downloads through FollowAsync under a cancellation
 * source that pause, opting out, Dispose or newly started work can cancel. Publish stores each new
 * line and posts Changed to the UI dispatcher, and while a Calletec self-update runs, its lines
 * alone are shown.
 */
using Avalonia.Threading;
using DradeDor.Navigation;
using DradeDor.Update;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;

namespace DradeDor.Sections.Settings;

/// <summary>
/// The settings page's model improvements line: asks every day whether a better
/// model file is offered and, once opted in, fetches it.
/// </summary>
/// <remarks>
/// <para>
/// A download waits while a run is going or work other than a report is in
/// progress (<see cref="IRunState"/>, <see cref="IWorkInProgress"/>), and a
/// download in flight is cancelled the instant such work starts again.
/// </para>
/// <para>
/// Before a download the page asks whether there is room on the disc and
/// whether the connection may be costly, and waits for the user where needed.
/// </para>
/// </remarks>
public sealed class ModelImprovements : IDisposable
{
    /// <summary>How often Calletec looks for a better copy.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>How long before a failed check is tried again.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);

    /// <summary>
    /// How long the page waits before looking again at an offer it held back.
    /// </summary>
    public static readonly TimeSpan LookAgainAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Order matters here: StepAsync takes the first feature whose choice is an Update or Notice,
    /// so an "image" offer is followed before a "voice" one.
    /// </summary>
    static readonly string[] Features = ["image", "voice"];

    /// <summary>
    /// Read on every use and never cached, so IsAvailable, OptedIn and each pump pass see whatever
    /// service the factory gives at that moment.
    /// </summary>
    private readonly Func<IModelChoiceService?> _service;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _clock;
    private readonly IFreeSpaceProbe _freeSpace;
    private readonly IMeteredConnection _metered;
    private readonly IRunState? _runState;
    private readonly IWorkInProgress? _work;
    private readonly Func<IProgress<int>, CancellationToken, Task<string?>>? _updateCalletec;
    private readonly Func<Task<int?>>? _gpuMemory;
    private readonly Func<bool>? _canUpdateHere;

    /// <summary>
    /// Guards every mutable field below; service calls, awaits and the Changed event all happen
    /// outside it.
    /// </summary>
    private readonly Lock _gate = new();
    private ImprovementsView _view = ImprovementsView.Off;
    /// <summary>
    /// A sentence from a Calletec update attempt, kept with the kind of line it belongs on until
    /// Publish attaches it or drops it.
    /// </summary>
    private (string Note, ImprovementsKind Kind)? _pressNote;
    /// <summary>
    /// Set only by a check that fetched with no failure; while null, a pass with no offer shows
    /// Checking rather than UpToDate.
    /// </summary>
    private DateTimeOffset? _checkedAt;
    /// <summary>
    /// Set by Start, opting in and the daily and retry timers; StepAsync takes and clears it in one
    /// locked step.
    /// </summary>
    private bool _checkDue;
    /// <summary>
    /// Set when a download or a pass throws; until a full check or the switch clears it, every
    /// offer shows DidNotFinish instead of downloading.
    /// </summary>
    private bool _failedSinceCheck;
    private bool _paused;
    /// <summary>
    /// The user's consent, passed to DownloadGate.Decide; cleared by a finished download or a
    /// change of the switch.
    /// </summary>
    private bool _goAhead;
    private bool _updatingCalletec;
    /// <summary>
    /// Counts only for the recipe whose key is in `_percentOf`, so one recipe's progress is never
    /// shown against another.
    /// </summary>
    private double _percent;
    private string? _percentOf;
    /// <summary>
    /// Cancellation source of the download in flight, null when none; Pause, opting out, Dispose
    /// and OnWorkChanged cancel it.
    /// </summary>
    private CancellationTokenSource? _follow;
    private Task _pump = Task.CompletedTask;
    /// <summary>
    /// `_pumping` says a loop is running; `_again` asks it for one more pass, so a Kick that
    /// arrives mid-pass is not lost.
    /// </summary>
    private bool _pumping;
    private bool _again;
    private ITimer? _daily;
    private ITimer? _retry;
    private ITimer? _lookAgain;
    private bool _started;
    private bool _disposed;

    /// <param name="service">Read each time it is needed; may give none.</param>
    /// <param name="updateCalletec">
    /// How the page updates Calletec itself (see <see cref="Through"/>).
    /// </param>
    public ModelImprovements(
        Func<IModelChoiceService?> service,
        IUiDispatcher dispatcher,
        IFreeSpaceProbe freeSpace,
        IMeteredConnection metered,
        IRunState? runState = null,
        IWorkInProgress? work = null,
        Func<IProgress<int>, CancellationToken, Task<string?>>? updateCalletec = null,
        TimeProvider? clock = null,
        Func<Task<int?>>? gpuMemory = null,
        Func<bool>? canUpdateHere = null)
    {
        // Only these four are required; each optional argument left null turns its feature off (no
        // waiting on runs or work, no self-update, no GPU hold).
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(freeSpace);
        ArgumentNullException.ThrowIfNull(metered);

        _service = service;
        _dispatcher = dispatcher;
        _freeSpace = freeSpace;
        _metered = metered;
        _runState = runState;
        _work = work;
        _updateCalletec = updateCalletec;
        // Timers and the check time both come from this provider, so a test can move time by hand.
        _clock = clock ?? TimeProvider.System;
        _gpuMemory = gpuMemory;
        _canUpdateHere = canUpdateHere;

        // Subscribed from construction until Dispose, so a download is cancelled even if work
        // starts before Start is called.
        _runState?.Changed += OnWorkChanged;
        _work?.PropertyChanged += OnWorkChanged;
    }

    /// <summary>The page's one line changed. Fired on the UI thread.</summary>
    public event EventHandler? Changed;

    /// <summary>False in the mock with no model choice service behind it.</summary>
    public bool IsAvailable => _service() is not null;

    /// <summary>The user's answer - the whole switch.</summary>
    public bool OptedIn => _service()?.OptedIn == true;

    /// <summary>What Calletec is doing about a better copy, now.</summary>
    public ImprovementsView View
    {
        // Read under the lock because the pump thread writes `_view`.
        get { using var lockScope = _gate.EnterScope(); return _view; }
    }

    /// <summary>Whether the page can update Calletec itself on this run - off in a mock run.</summary>
    public bool CanUpdateCalletec => _updateCalletec is not null && (_canUpdateHere?.Invoke() ?? true);

    /// <summary>
    /// Fired - on the pump - the instant it stops with nothing left to do, so a
    /// test sees the finish rather than polling. Never fired when the switch
    /// restarts it at once.
    /// </summary>
    internal Action? PumpStopped { get; set; }

    /// <summary>The current pump run, for a test to await.</summary>
    internal Task Settled { get { using var lockScope = _gate.EnterScope(); return _pump; } }

    /// <summary>
    /// Start asking every day.
    /// </summary>
    public void Start()
    {
        using (_gate.EnterScope())
        {
            // Start is one-shot: a second call, or a call after Dispose, does nothing.
            if (_started || _disposed)
            {
                return;
            }

            _started = true;
            // A check is due at once only when already opted in; otherwise the first pass just
            // publishes Off.
            _checkDue = OptedIn;
            // The daily timer first fires a full day from now; the immediate check comes from
            // `_checkDue` and the Kick below.
            _daily = _clock.CreateTimer(_ => CheckSoon(), null, CheckEvery, CheckEvery);
        }

        Kick();
    }

    /// <summary>What the switch does - remember the answer, stop or start work.</summary>
    /// <remarks>
    /// Turning it off cancels a download the page has begun.
    /// </remarks>
    public void SetOptedIn(bool optedIn)
    {
        var service = _service();
        // An unchanged answer returns early, so a repeated press does not reset pause, consent or
        // failure.
        if (service is null || service.OptedIn == optedIn)
        {
            return;
        }

        // Stored in the service first, so the pump's next read of OptedIn already sees the new
        // answer.
        service.SetOptedIn(optedIn);

        using (_gate.EnterScope())
        {
            // Either direction drops pause, consent and a recorded failure; only turning on
            // schedules a check.
            _checkDue = optedIn;
            _paused = false;
            _goAhead = false;
            _failedSinceCheck = false;
            if (!optedIn)
            {
                // FollowAsync's own-cancellation catch then returns true, and the next pass sees
                // OptedIn false and publishes Off.
                _follow?.Cancel();
            }
        }

        Kick();
    }

    /// <summary>Stop for now - the part already downloaded is kept for later.</summary>
    public void Pause()
    {
        using (_gate.EnterScope())
        {
            // Pause means something only while the line shows Updating; at any other time it is
            // ignored.
            if (_view.Kind != ImprovementsKind.Updating)
            {
                return;
            }

            // The flag is set before cancelling, so the pass after the cancelled download
            // publishes Paused rather than starting again.
            _paused = true;
            _follow?.Cancel();
        }

        Kick();
    }

    /// <summary>Carry on, from the part kept.</summary>
    public void Resume()
    {
        using (_gate.EnterScope())
        {
            // Cleared whatever the line shows; the next pass reaches FollowAsync again, which
            // counts files already whole as progress.
            _paused = false;
        }

        Kick();
    }

    /// <summary>Go ahead with a download the page asked about first.</summary>
    public void DownloadNow()
    {
        using (_gate.EnterScope())
        {
            // Read by the next pass and passed to DownloadGate.Decide, so an AskFirst answer can
            // turn into a download.
            _goAhead = true;
        }

        Kick();
    }

    /// <summary>
    /// Update Calletec itself (check <see cref="CanUpdateCalletec"/> first).
    /// One attempt at a time, and shown the way a model download is shown.
    /// </summary>
    public async Task UpdateCalletecAsync(CancellationToken cancellationToken)
    {
        if (_updateCalletec is null)
        {
            return;
        }

        using (_gate.EnterScope())
        {
            // One attempt at a time; while the flag is set, StepAsync returns at once and Publish
            // drops every line but UpdatingCalletec.
            if (_updatingCalletec)
            {
                return;
            }

            _updatingCalletec = true;
        }

        // Taken before the first UpdatingCalletec line replaces it, so the page can return to the
        // line it had.
        var before = View;
        Publish(new ImprovementsView(ImprovementsKind.UpdatingCalletec, 0, null, 0, null));
        string? note;
        try
        {
            // Each percentage is published at once on whichever thread the updater reports from.
            note = await _updateCalletec(
                    new InlineProgress(percent => Publish(new ImprovementsView(ImprovementsKind.UpdatingCalletec, percent, null, 0, null))),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled attempt is treated like one that went ahead: no sentence, so the code
            // below only kicks the pump.
            note = null;
        }
        finally
        {
            using (_gate.EnterScope())
            {
                // Cleared in finally, so the flag never stays set when the updater throws.
                _updatingCalletec = false;
            }
        }

        // For example, with the line at UpToDate and the updater answering "not out yet", the line
        // returns to UpToDate carrying "This is the newest Calletec."; when the line was
        // UpdateAvailable, the same answer falls to DidNotFinish instead.
        if (note is not null && before.Kind != ImprovementsKind.UpdateAvailable && FoundNoUpdate(note))
        {
            // Nowhere to go: hold what the page said and go back to what it was,
            // and say why once it has.
            var sentence = string.Equals(note, "The update this needs is not out yet. Calletec checks again tomorrow.", StringComparison.Ordinal)
                ? "This is the newest Calletec."
                : note;
            using (_gate.EnterScope())
            {
                // Held so that the pass Kick triggers, which publishes the same kind with no note,
                // keeps the sentence instead of wiping it.
                _pressNote = (sentence, before.Kind);
            }

            // Publish keeps `_pressNote` here because this line already has a note; the next
            // pass's noteless line of that kind takes it, equals this line, and raises nothing.
            Publish(before with { Note = sentence });
            Kick();
        }
        else if (note is not null)
        {
            // No Kick follows, so the DidNotFinish line with the sentence stays until something
            // else wakes the pump.
            Publish(new ImprovementsView(ImprovementsKind.DidNotFinish, 0, null, 0, null, Note: note));
        }
        else
        {
            // Restarted in place - let the loop put a line back.
            Kick();
        }
    }

    /// <summary>
    /// These must match Through's sentences character for character; any other sentence counts as a
    /// failure and shows DidNotFinish.
    /// </summary>
    private static bool FoundNoUpdate(string note) =>
        note is "The update this needs is not out yet. Calletec checks again tomorrow."
            or "This copy of Calletec cannot update itself. Install the newest Calletec from calletec.com."
            or "Calletec could not reach its updates. Try again later.";

    /// <summary>The page's Update Calletec line.</summary>
    /// <remarks>
    /// Checks on demand, then installs what is offered. The line returns null
    /// when the install went ahead; otherwise it says what stands in the way.
    /// </remarks>
    public static Func<IProgress<int>, CancellationToken, Task<string?>> Through(UpdateCoordinator updates)
    {
        ArgumentNullException.ThrowIfNull(updates);

        return async (progress, cancellationToken) =>
        {
            // The three outcomes handled below end the attempt with a sentence; any other outcome
            // goes on to the install.
            var outcome = await updates.CheckOnDemandAsync(cancellationToken).ConfigureAwait(false);
            switch (outcome)
            {
                case UpdateCheckOutcome.NotSupported:
                    return "This copy of Calletec cannot update itself. Install the newest Calletec from calletec.com.";
                case UpdateCheckOutcome.Unreachable:
                    return "Calletec could not reach its updates. Try again later.";
                case UpdateCheckOutcome.UpToDate:
                    return "The update this needs is not out yet. Calletec checks again tomorrow.";
            }

            var denial = updates.InstallAvailability;
            // Installing is skipped only when it is unavailable and a reason is given.
            if (denial is { IsAvailable: false, Reason: { } reason })
            {
                return reason;
            }

            try
            {
                // The caller reads null as "went ahead" and any string as what stands in the way.
                return await updates.InstallOfferedAsync(progress, cancellationToken).ConfigureAwait(false)
                    ? null
                    : "The update did not install. Calletec is as it was.";
            }
            catch (UpdateNoRoomException atFetch)
            {
                // Turned into its own sentence naming the drive and bytes needed.
                return UpdateNoRoomException.Sentence(atFetch.DriveName, atFetch.NeededBytes);
            }
            catch (Exception ex) when (ex is UpdateInstallException or HttpRequestException or IOException)
            {
                // Only these exception types become the sentence; other exceptions leave the
                // delegate, and UpdateCalletecAsync catches only cancellation among them.
                return "The update did not install. Calletec is as it was.";
            }
        };
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // Once set, Kick, Publish, LookAgainLater and FollowAsync all stop early, and a
            // running pump leaves after its current pass.
            _disposed = true;
            _follow?.Cancel();
            _daily?.Dispose();
            _retry?.Dispose();
            _lookAgain?.Dispose();
        }

        if (_runState is not null)
        {
            // Unsubscribed outside the lock so a handler already running is not blocked behind it.
            _runState.Changed -= OnWorkChanged;
        }

        if (_work is not null)
        {
            _work.PropertyChanged -= OnWorkChanged;
        }
    }

    /// <summary>
    /// Shared by the daily and retry timers, which call it from timer threads.
    /// </summary>
    private void CheckSoon()
    {
        using (_gate.EnterScope())
        {
            _checkDue = true;
        }

        Kick();
    }

    private void OnWorkChanged(object? sender, EventArgs e)
    {
        // Asked before taking the lock because it reads other objects' state.
        var idle = IsIdle();

        // Cases: work started during a download cancels it; work started otherwise, or work ended
        // while the line is not WaitingForWork, does nothing; work ended while WaitingForWork
        // kicks the pump so the download can start.
        using (_gate.EnterScope())
        {
            // Work began during a download - give way at once.
            if (!idle && _follow is { IsCancellationRequested: false } follow)
            {
                // Cancelled only once; a source already cancelled is not cancelled again.
                follow.Cancel();
            }
            else if (!idle || _view.Kind != ImprovementsKind.WaitingForWork)
            {
                return;
            }
        }

        Kick();
    }

    private bool IsIdle()
    {
        // A run that is Running or Stopping counts as busy; reports in the work list never block,
        // and missing sources count as idle.
        var presence = _runState?.Presence;
        if (presence is RunPresence.Running or RunPresence.Stopping)
        {
            return false;
        }

        return !(_work?.Working ?? []).Any(item => !item.IsReport);
    }

    private void Kick()
    {
        using (_gate.EnterScope())
        {
            // No new pump after Dispose.
            if (_disposed)
            {
                return;
            }

            // Kicks during a pass fold into one more pass rather than a second loop.
            if (_pumping)
            {
                _again = true;
                return;
            }

            _pumping = true;
            _again = false;
            // Run on the thread pool, so a UI-thread or timer caller never runs a step itself.
            _pump = Task.Run(PumpAsync);
        }
    }

    private async Task PumpAsync()
    {
        var stopped = false;
        try
        {
            while (!stopped)
            {
                bool doneSomething;
                try
                {
                    // The loop goes round while a step did something or a Kick arrived in the
                    // meantime.
                    doneSomething = await StepAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A step that breaks must not end the loop with a line that
                    // claims checking: say so and stop here.
                    DateTimeOffset? seen;
                    using (_gate.EnterScope())
                    {
                        // Downloads then stay blocked until a full check clears the flag.
                        _failedSinceCheck = true;
                        _percent = 0;
                        seen = _checkedAt;
                    }

                    Publish(new ImprovementsView(ImprovementsKind.DidNotFinish, 0, seen, 0, null));
                    doneSomething = false;
                }

                using (_gate.EnterScope())
                {
                    // `_again` is read here under the same lock Kick sets it under, so a racing
                    // Kick either lands before this test or finds `_pumping` false and starts a
                    // new pump.
                    if (_disposed || (!doneSomething && !_again))
                    {
                        _pumping = false;
                        stopped = true;
                    }
                    else
                    {
                        _again = false;
                    }
                }

                if (stopped)
                {
                    // Invoked on the pump thread, outside the lock.
                    PumpStopped?.Invoke();
                }
            }
        }
        finally
        {
            // Reached when an OutOfMemoryException escapes; clearing `_pumping` lets a later Kick
            // start the loop again.
            if (!stopped)
            {
                using (_gate.EnterScope())
                {
                    _pumping = false;
                }
            }
        }
    }

    /// <summary>One pass - true means it did something worth going round again for.</summary>
    private async Task<bool> StepAsync()
    {
        using (_gate.EnterScope())
        {
            if (_updatingCalletec)
            {
                // A Calletec update has the page for now.
                return false;
            }
        }

        // With no service or opted out, the line is Off and the pump may stop.
        var service = _service();
        if (service is null || !service.OptedIn)
        {
            Publish(ImprovementsView.Off);
            return false;
        }

        bool check;
        using (_gate.EnterScope())
        {
            // Taken and cleared together, so a check asked for during CheckAsync runs on a later
            // pass.
            check = _checkDue;
            _checkDue = false;
        }

        if (check)
        {
            await CheckAsync(service).ConfigureAwait(false);
        }

        // This machine's GPU memory, where it can be asked. While it is not
        // known, a recipe that needs a GPU is held back and looked at again.
        var gpuMemory = _gpuMemory is not null ? await _gpuMemory().ConfigureAwait(false) : null;

        // One choice per feature, in the order of Features.
        var picks = Features
            .Select(service.GetChoice)
            .ToArray();

        // Counts only choices held for room whose hold has page copy; it matters only when no
        // offer is left below.
        var heldForRoom = picks.Any(c => c?.Status == ModelChoiceStatus.Held
            && c.Hold is { } hold
            && ModelRecommendationsCopy.ForHold(hold) is not null);

        var offer = picks.FirstOrDefault(c => c.Status is ModelChoiceStatus.ReadyToDownload or ModelChoiceStatus.ReadyToSwitch);

        // Applies only when a GPU query exists but gave no answer and the offer needs GPU memory;
        // the look-again timer then retries.
        if (_gpuMemory is not null && gpuMemory is null && offer is not null && offer.Recommended is { GpuNeedMb: > 0 })
        {
            // Once the GPU memory is known, the same model is offered again.
            offer = null;
            LookAgainLater();
        }

        DateTimeOffset? checkedAtSoFar;
        bool paused;
        bool goAhead;
        bool failed;
        double percent;
        using (_gate.EnterScope())
        {
            // One snapshot under one lock, so the rest of the pass works from values that agree.
            checkedAtSoFar = _checkedAt;
            paused = _paused;
            goAhead = _goAhead;
            failed = _failedSinceCheck;
            percent = PercentOf(offer?.Recommended);
        }

        // Without an offer: UpdateAvailable when held for room, otherwise Checking before any full
        // check, otherwise UpToDate.
        if (offer is null || offer.Recommended is not { } recipe)
        {
            Publish(heldForRoom
                ? new ImprovementsView(ImprovementsKind.UpdateAvailable, 0, checkedAtSoFar, 0, null)
                : new ImprovementsView(
                    checkedAtSoFar is null ? ImprovementsKind.Checking : ImprovementsKind.UpToDate,
                    0, checkedAtSoFar, 0, null));
            return false;
        }

        // Guards run in this order, so a paused offer after a failure shows DidNotFinish, and a
        // paused one while work runs shows Paused.
        if (failed)
        {
            Publish(new ImprovementsView(ImprovementsKind.DidNotFinish, 0, checkedAtSoFar, 0, null));
            return false;
        }

        if (paused)
        {
            // Paused and waiting lines keep the percent reached, since PercentOf matches the same
            // recipe key.
            Publish(new ImprovementsView(ImprovementsKind.Paused, percent, checkedAtSoFar, 0, null));
            return false;
        }

        if (!IsIdle())
        {
            Publish(new ImprovementsView(ImprovementsKind.WaitingForWork, percent, checkedAtSoFar, 0, null));
            return false;
        }

        // Only Update offers pass the room and cost gate; Notice offers go straight to the
        // download.
        if (offer.Status == ModelChoiceStatus.ReadyToDownload)
        {
            var folder = service.FolderOf(recipe);
            // Only the bytes still missing are asked for, so a half-finished download needs room
            // for the rest alone.
            var gate = DownloadGate.Decide(_freeSpace, _metered, folder, StillToDownload(recipe, folder), goAhead);
            if (gate.Outcome == DownloadGateOutcome.NeedsSpace)
            {
                // The line shows the bytes needed, the free bytes and the drive; the timer below
                // looks again in case the user frees room.
                Publish(new ImprovementsView(ImprovementsKind.NeedsSpace, 0, checkedAtSoFar,
                    gate.NeededBytes, gate.FreeBytes, gate.Drive));
                // Not parked: checking is cheap, and a user may have freed room.
                LookAgainLater();
                return false;
            }

            if (gate.Outcome == DownloadGateOutcome.AskFirst)
            {
                // Shows the cost; DownloadNow sets `_goAhead`, and the next pass hands it to
                // Decide.
                Publish(new ImprovementsView(ImprovementsKind.AskBeforeLargeDownload, 0, checkedAtSoFar,
                    gate.NeededBytes, null, Cost: gate.Cost));
                LookAgainLater();
                return false;
            }
        }

        // True makes the pump go round again, so the following pass shows the outcome.
        return await FollowAsync(service, offer.Feature, recipe, checkedAtSoFar).ConfigureAwait(false);
    }

    private void LookAgainLater()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // Replaces any earlier timer, so at most one look-again is pending.
            _lookAgain?.Dispose();
            _lookAgain = _clock.CreateTimer(_ => Kick(), null, LookAgainAfter, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task CheckAsync(IModelChoiceService service)
    {
        bool firstKnown;
        using (_gate.EnterScope())
        {
            // Checking is shown only before the first full check; later checks keep the current
            // line.
            firstKnown = _checkedAt is null;
            // A pending retry is dropped, since this check takes its place.
            _retry?.Dispose();
            _retry = null;
        }

        if (firstKnown)
        {
            Publish(new ImprovementsView(ImprovementsKind.Checking, 0, null, 0, null));
        }

        // Not cancellable: pause, the switch and Dispose do not stop a check once begun.
        var check = await service.CheckAsync(CancellationToken.None).ConfigureAwait(false);

        using (_gate.EnterScope())
        {
            if (check is { Fetched: true, Failure: null })
            {
                // Only a check that reached every place says it looked.
                _checkedAt = _clock.GetLocalNow();
                // A full check also clears a recorded download failure, letting the offer be tried
                // again.
                _failedSinceCheck = false;
            }
            else if (check.Fetched && !_disposed)
            {
                _retry = _clock.CreateTimer(_ => CheckSoon(), null, RetryAfterFailure, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <returns>True once the download is settled - done, paused, cancelled or failed.</returns>
    private async Task<bool> FollowAsync(IModelChoiceService service, string feature, ModelRecipe recipe, DateTimeOffset? checkedAt)
    {
        // A fresh source for each attempt, kept in `_follow` so other threads can cancel it.
        var follow = new CancellationTokenSource();

        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                follow.Dispose();
                return false;
            }

            _follow = follow;
        }

        try
        {
            // Work may have begun since the step looked.
            if (!IsIdle())
            {
                // Returning true sends the pump round again, and the next pass shows
                // WaitingForWork.
                return true;
            }

            // What is already in place when the attempt begins is progress shown
            // - a retry picks up where the last reached it and must not read as
            // starting again from nothing.
            var whole = recipe.DownloadBytes;
            // Example: a 1000-byte recipe with 400 bytes still missing starts with 600 counted, so
            // the first report is read from there.
            var alreadyWhole = whole - StillToDownload(recipe, service.FolderOf(recipe));
            double floor;
            using (_gate.EnterScope())
            {
                // The last percent shown for this same recipe, so a resumed download never appears
                // to drop back.
                floor = PercentOf(recipe);
            }

            // Into the banner at once: the service's first progress report is a
            // poll away, and a wait in between would show the old offer again.
            Publish(new ImprovementsView(ImprovementsKind.Updating, floor, checkedAt, 0, null));

            // Each report also records which recipe the percent belongs to, for PercentOf on later
            // passes.
            var overall = new OverallProgress(whole, alreadyWhole, floor, percent =>
            {
                using (_gate.EnterScope())
                {
                    _percent = percent;
                    _percentOf = recipe.Key;
                }

                Publish(new ImprovementsView(ImprovementsKind.Updating, percent, checkedAt, 0, null));
            });

            await service.FollowRecommendationAsync(feature, overall, follow.Token).ConfigureAwait(false);
            using (_gate.EnterScope())
            {
                // A finished download resets percent and consent, so the next large offer asks
                // again.
                _percent = 0;
                _goAhead = false;
            }

            return true;
        }
        catch (OperationCanceledException) when (follow.IsCancellationRequested)
        {
            // Only a cancellation from this page's own source is caught; any other falls to
            // PumpAsync, which shows DidNotFinish.
            return true;
        }
        catch (Exception ex) when (ex is RecipeInstallException or ModelStoreException
            or IOException or HttpRequestException or UnauthorizedAccessException)
        {
            // The next pass sees the flag and shows DidNotFinish instead of retrying at once.
            using (_gate.EnterScope())
            {
                _failedSinceCheck = true;
                _percent = 0;
            }

            return true;
        }
        finally
        {
            using (_gate.EnterScope())
            {
                // Cleared only if still this attempt's source, and before Dispose below, so a
                // Cancel under the lock never reaches a disposed source.
                if (ReferenceEquals(_follow, follow))
                {
                    _follow = null;
                }
            }

            follow.Dispose();
        }
    }

    /// <summary>
    /// Zero for a null recipe or one whose key differs from the last download's; caller must hold
    /// the lock.
    /// </summary>
    private double PercentOf(ModelRecipe? recipe)
        => recipe is not null && string.Equals(_percentOf, recipe.Key, StringComparison.Ordinal) ? _percent : 0;

    /// <summary>
    /// The part of the download still to make: every file of the recipe that is
    /// missing from the folder or has the wrong length.
    /// </summary>
    internal static long StillToDownload(ModelRecipe recipe, string folder)
    {
        long whole = 0;
        foreach (var file in recipe.Files)
        {
            var present = new FileInfo(Path.Combine(folder, file.Path));
            // Example: files of 300 and 700 bytes, the first present at 300 bytes and the second
            // missing, leave 700 to download.
            whole += (present.Exists && present.Length == file.Length) ? 0 : file.Length;
        }

        return whole;
    }

    /// <summary>
    /// Shows a new line. A held note goes onto the first line of the kind it was
    /// held for, and is dropped once a line of another kind is shown.
    /// </summary>
    private void Publish(ImprovementsView view)
    {
        using (_gate.EnterScope())
        {
            // Nothing is shown after Dispose, and during a Calletec update only its own lines get
            // through.
            if (_disposed || (_updatingCalletec && view.Kind != ImprovementsKind.UpdatingCalletec))
            {
                return;
            }

            if (_pressNote is { } held)
            {
                // A line of the held kind that brings its own note leaves the held note waiting.
                if (view.Kind == held.Kind && view.Note is null)
                {
                    view = view with { Note = held.Note };
                    _pressNote = null;
                }
                else if (view.Kind != held.Kind)
                {
                    _pressNote = null;
                }
            }

            // Record equality: an identical line raises no Changed.
            if (view == _view)
            {
                return;
            }

            _view = view;
        }

        // Changed is posted to the UI thread after the lock is released.
        _dispatcher.Post(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// The whole download folded into one percentage: earlier files count as
    /// done, the current one by the bytes it has transferred.
    /// </summary>
    private sealed class OverallProgress : IProgress<JobProgress>
    {
        private readonly long _total;
        private readonly Action<double> _report;

        /// <summary>
        /// Bytes of files already counted as finished, starting from those whole before the
        /// attempt.
        /// </summary>
        private long _done;
        /// <summary>
        /// The previous report's transferred and total bytes, used to notice when a new file
        /// begins.
        /// </summary>
        private long _lastTransferred;
        private long _lastTotal;
        private double _shown;

        public OverallProgress(long total, long alreadyWhole, double floor, Action<double> report)
        {
            _total = total;
            _report = report;
            _done = alreadyWhole;
            _shown = floor;
        }

        public void Report(JobProgress value)
        {
            // A new file has begun: the last one counts as done.
            if (value.BytesTransferred < _lastTransferred)
            {
                // Example: reports of 500 of 500 then 20 of 300 add 500 to `_done`.
                _done += _lastTotal;
            }

            _lastTransferred = value.BytesTransferred;
            _lastTotal = value.BytesTotal;

            // Example: total 1000, done 600, transferred 200 gives 80; with a zero total the
            // report's own percent is used.
            var ofWhole = _total > 0
                ? Math.Clamp(100d * (_done + value.BytesTransferred) / _total, 0, 100)
                : Math.Clamp(value.Percent, 0, 100);

            // Never steps backwards, nor below its floor.
            _shown = Math.Max(_shown, ofWhole);
            _report(_shown);
        }
    }

    /// <summary>
    /// A progress that reports on the calling thread.
    /// </summary>
    private sealed class InlineProgress : IProgress<int>
    {
        private readonly Action<int> _report;

        public InlineProgress(Action<int> report) => _report = report;

        /// <summary>
        /// Unlike Progress&lt;T&gt;, no synchronization context is captured, so each value is
        /// handled at once on the updater's thread.
        /// </summary>
        public void Report(int value) => _report(value);
    }
}
