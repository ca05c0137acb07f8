/*
 * Starts, takes up and follows Calletec Cloud train runs for the likeness on screen, and holds the
 * page's training-speed cards and time estimate. A press goes through BeginCalletecCloudTrain into
 * TrainOnCalletecCloudAsync. That method either takes up a journalled run or calls
 * StartCloudTrainAsync, which checks credits, asks the cost, saves the project and starts the job.
 * It then hands the run to _cloudTrainings and waits in FollowCloudTrainAsync. The watching's read
 * and ending events update the status line and notices, and RefreshShownCloudTrain settles which
 * run is shown. The flags _cloudTrainPressing, _cloudTrainInFlight and _cloudTrainJobId are shared
 * across these steps, and AnnounceCloudTrainHoldChanged re-raises everything that reads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using DradeDor.Wizard.Steps;
using Calletec.Core.Cloud;
using Calletec.Core.Common;
using Calletec.Core.Safeguards;
using Calletec.Core.Training;
using Calletec.Infrastructure;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transfer;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// "New likeness": names the new likeness, picks its training speed, and starts and follows its
/// training run, locally or on Calletec Cloud.
/// </summary>
public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, WindowRecording.IWindowRecordingHost
{
    /// <summary>
    /// Picks the watched train run shown on this page — the latest one for the likeness on screen —
    /// and clears the shown job once none is left.
    /// </summary>
    private void RefreshShownCloudTrain(CalletecCloudTrainWatch? taken = null)
    {
        // Once disposed, late calls from the watching leave the page's fields untouched.
        if (_disposed) return;
        // While a start is pressing, no watched run is shown, so the start keeps its own job id
        // and status. Otherwise the latest watch for the on-screen likeness wins: with two such
        // watches, the later one is shown.
        CalletecCloudTrainWatch? relevant = _cloudTrainPressing
            ? null
            : _cloudTrainings?.Watching.LastOrDefault(watch => IsOnScreenLikeness(watch.LikenessId));
        // Reference equality: the same watch object is the same run, so nothing about it is reset.
        bool replaced = !ReferenceEquals(relevant, _shownCloudTrain);
        _shownCloudTrain = relevant;
        if (replaced && relevant != null)
        {
            // Changing job is a different run: its clock, its state and its press are the new run's.
            _cloudTrainDelivered = false;
            _lastShownCloudTrainJobId = relevant.JobId;
            _cloudTrainJobId = relevant.JobId;
            _cloudTrainStartedHere = relevant.StartedHere;
            _cloudTrainPressed = relevant.Pressed;
            // The watch handed over by TrainOnCalletecCloudAsync arrives as taken. That method
            // already started its clock and said its status, and repeating it here would overwrite
            // the start's line with the resumed copy.
            if (!ReferenceEquals(relevant, taken))
            {
                BeginCloudTrainClock(relevant.Entry.StartedAt);
                SayCloudTrainState(relevant.State, relevant.HeldUntilMs);
                CloudTrainStatus = CloudTrainResumedCopy;
            }
        }
        else if (relevant == null && !_cloudTrainPressing && _cloudTrainJobId != null)
        {
            // Nothing is watched for this likeness and no start is pressing, so the job fields are
            // cleared. replaced is forced so the announcement below runs even if the in-flight
            // flag was already false.
            replaced = true;
            _cloudTrainJobId = null;
            _cloudTrainStartedHere = false;
            _cloudTrainPressed = false;
            _cloudTrainLiveLine = null;
        }
        // The page counts a run as in hand while a start is pressing or a watched run is shown.
        bool hold = _cloudTrainPressing || relevant != null;
        // Announces only when the shown run changed or the hold flipped.
        if (replaced || hold != _cloudTrainInFlight)
        {
            _cloudTrainInFlight = hold;
            AnnounceCloudTrainHoldChanged();
        }
    }

    /// <summary>The kept train's job, else the last shown job while it is still watched or in flight.</summary>
    internal string? KeptOrLastShownJobId =>
        KeptCloudTrain?.JobId ??
        (_lastShownCloudTrainJobId is { } last && (_cloudTrainings?.Of(last) != null ||
            (_cloudJobs?.InFlight.Any(entry => string.Equals(entry.JobId, last, StringComparison.Ordinal)) ?? false))
            ? last
            : null);

    /// <summary>The holds this page keeps: the open start's, if any, and every run watched here.</summary>
    internal int CalletecCloudHolds => (_cloudTrainHold != null ? 1 : 0) + (_cloudTrainings?.Holds ?? 0);

    /// <summary>Whether <paramref name="watch"/> is the run shown here or the one being taken up.</summary>
    private bool IsShownHere(CalletecCloudTrainWatch watch)
    {
        // Matching _cloudTrainTakingUp by job id lets a run's events reach this page in the window
        // after Watch returns and before RefreshShownCloudTrain makes it the shown run.
        return ReferenceEquals(watch, _shownCloudTrain) ||
            string.Equals(watch.JobId, _cloudTrainTakingUp, StringComparison.Ordinal);
    }

    /// <summary>
    /// The job's own reading: the run's GPU use and the time the reading was taken.
    /// </summary>
    private void OnCloudTrainRead(object? sender, CalletecCloudTrainWatch watch)
    {
        // Readings of runs not shown here are dropped.
        if (_disposed || !IsShownHere(watch)) return;
        CalletecCloudGpuUtilPercent = watch.GpuUtilPercent;
        CalletecCloudProgressAtMs = watch.ProgressAtMs;
        // Both values are raised by hand so bindings re-read them together with the state line
        // below.
        OnPropertyChanged(nameof(CalletecCloudGpuUtilPercent));
        OnPropertyChanged(nameof(CalletecCloudProgressAtMs));
        // The state line is said again with every reading, including how long the run is held.
        SayCloudTrainState(watch.State, watch.HeldUntilMs);
    }

    /// <summary>
    /// The job's end: the status line, the notice, and delivery noted when the run finished.
    /// </summary>
    private void OnCloudTrainEnding(object? sender, CalletecCloudTrainEndingEventArgs e)
    {
        CalletecCloudTrainWatch watch = e.Watch;
        CalletecCloudTrainOutcome outcome = e.Outcome;
        // mine also covers the last shown job after it stopped being shown, so its finish is still
        // recorded as delivered.
        bool shown = IsShownHere(watch);
        bool mine = shown || string.Equals(watch.JobId, _lastShownCloudTrainJobId, StringComparison.Ordinal);
        // A closed run says nothing; nor does a cancelled, abandoned or unlisted one not shown here.
        if (outcome.End == CalletecCloudTrainEnd.Closed
            || (!shown && outcome.End is CalletecCloudTrainEnd.Cancelled
                or CalletecCloudTrainEnd.Abandoned or CalletecCloudTrainEnd.NotListed))
            return;
        // An Unknown end makes the train lane forget the job, and the end is still said below.
        if (outcome.End == CalletecCloudTrainEnd.Unknown)
            _calletecTrainLane?.ForgetTrain(watch.JobId);
        // Delivery is recorded only for this page's own run, and only when it finished.
        if (mine && outcome.End == CalletecCloudTrainEnd.Finished) _cloudTrainDelivered = true;
        (string sentence, bool failed) = CloudTrainEndSentence(outcome, watch.JobId);
        // The shown run's end goes through SayCloudTrain, which can latch a failure notice while a
        // train is in hand.
        if (shown)
        {
            SayCloudTrain(sentence, failed);
            return;
        }
        // Another run's end is said with the name of the likeness it trains.
        string handle = watch.LikenessId;
        // With no likeness id or no name, the bare sentence is used. Otherwise the trimmed name
        // and the sentence fill OtherLikenessEnd.
        string? name = handle == null ? null : _identities?.NameOf(handle);
        string line = string.IsNullOrWhiteSpace(name) ? sentence
            : string.Format(CultureInfo.CurrentCulture, OtherLikenessEnd, name!.Trim(), sentence);
        // The status line only takes another run's end when this page shows nothing and presses
        // nothing, so its own run's line is never overwritten.
        if (_shownCloudTrain == null && !_cloudTrainPressing) CloudTrainStatus = line;
        // A notice already up is not replaced by another run's end.
        if (!_disposed && _notice?.Current == null)
            RaiseAndLatch(failed ? Notice.DeadEnd(GestureFailedHeading, line) : Notice.Answer(GestureAnsweredHeading, line));
        // A run of this page's that ended while not shown still changes what the hold-reading
        // properties show.
        if (mine && !_disposed) AnnounceCloudTrainHoldChanged();
    }

    /// <summary>The line a run's end is told in, and whether it goes in the failure notice.</summary>
    private static (string Sentence, bool Failed) CloudTrainEndSentence(CalletecCloudTrainOutcome outcome, string jobId) =>
        outcome.End switch
        {
            CalletecCloudTrainEnd.Unanswered => (CloudTrainUnansweredCopy, true),
            CalletecCloudTrainEnd.DeliveryFailed => (CloudTrainDeliveryFailedCopy, true),
            CalletecCloudTrainEnd.Stopped => (CloudTrainStoppedCopy, false),
            CalletecCloudTrainEnd.StopUnconfirmed => (CloudTrainStopUnconfirmedCopy, true),
            CalletecCloudTrainEnd.NotListed => (CloudTrainNotListedCopy, true),
            CalletecCloudTrainEnd.Finished => (CloudTrainFinishedCopy, false),
            CalletecCloudTrainEnd.NotALikeness => (CloudTrainNotALikenessCopy, true),
            CalletecCloudTrainEnd.HeldPastCeiling => (CloudTrainHeldPastCeilingCopy, true),
            CalletecCloudTrainEnd.Failed => ((CalletecCloudCopy.FailedTrainingLine(outcome.TerminalReason)
                ?? (CalletecCloudCopy.FailedJobSpentCredits(outcome.TerminalReason) switch
                {
                    true => CloudTrainExpiredCopy,
                    false => CloudTrainFailedCopy,
                    null => CloudTrainFailedUnknownCopy,
                })) + CalletecCloudStartFailure.ReferenceSentence(jobId), true),
            CalletecCloudTrainEnd.Unknown => (CloudTrainUnknownCopy, true),
            // Anything else, cancelled and abandoned among them, reads as cancelled.
            _ => (CloudTrainCancelledCopy, true),
        };

    /// <summary>
    /// The Calletec Cloud train this page can take up: the latest journalled train run for the likeness
    /// on screen, when the job starter polls. <see cref="WatchesKeptCloudTrain"/> takes it up.
    /// </summary>
    private CalletecCloudJournalEntry? KeptCloudTrain =>
        _calletecJobStarter is ICalletecCloudJobPoll && (_cloudJobs?.InFlight.LastOrDefault(entry =>
            string.Equals(entry.Kind, "train-pipeline", StringComparison.Ordinal) &&
            IsOnScreenLikeness(LikenessOfTraining(entry))) is { } kept)
            ? kept
            : null;

    /// <summary>The train run this page owns, or <c>null</c>.</summary>
    internal string? CloudTrainJobId => _cloudTrainJobId;

    /// <summary>True while the shown Calletec Cloud train runs and has not ended.</summary>
    public bool CanStopCloudTrain =>
        _cloudTrainInFlight && _cloudTrainJobId != null && _shownCloudTrain is { HasEnded: false };

    /// <summary>
    /// Enabled per CanStopCloudTrain; AnnounceCloudTrainHoldChanged calls NotifyCanExecuteChanged
    /// so the button follows the run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStopCloudTrain))]
    private void StopCloudTrain() => _shownCloudTrain?.Stop();

    /// <summary>Follows Calletec Cloud's sign-in and availability.</summary>
    private void OnCalletecCloudAvailabilityChanged(object? sender, PropertyChangedEventArgs e)
    {
        // After disposal the handler unsubscribes itself from its sender, so later changes stop
        // reaching it.
        if (_disposed)
        {
            if (sender is CloudGpuViewModel gone) gone.PropertyChanged -= OnCalletecCloudAvailabilityChanged;
            return;
        }
        // A sign-in change re-reads the train context and moves the balance watch to the account
        // now signed in.
        if (e.PropertyName == nameof(CloudGpuViewModel.ShowsCalletecCloudSignedIn))
        {
            OnTrainContextChanged(this, EventArgs.Empty);
            // The balance is followed for the account now signed in.
            WatchCalletecCloudBalance((sender as CloudGpuViewModel)?.CalletecCloudOptIn);
        }
        // Unavailability is announced only when the computed value differs from what was last
        // said, so repeated raises don't re-announce it.
        if (e.PropertyName == nameof(CloudGpuViewModel.ShowsCalletecCloudNotAvailable) &&
            IsCalletecCloudUnavailableOnCloudOnly != _saidCalletecCloudUnavailable)
        {
            _saidCalletecCloudUnavailable = IsCalletecCloudUnavailableOnCloudOnly;
            AnnounceExecutionChoiceChanged();
        }
    }

    /// <summary>Follows the account's balance so the no-credits state updates when it changes.</summary>
    private void WatchCalletecCloudBalance(CalletecCloudOptInViewModel? optIn)
    {
        // The previous account is unsubscribed first, so only one balance ever raises changes
        // here. A null opt-in leaves nothing watched.
        if (_watchedBalance != null) _watchedBalance.PropertyChanged -= OnCalletecCloudBalanceChanged;
        _watchedBalance = optIn;
        if (optIn == null) return;
        optIn.PropertyChanged += OnCalletecCloudBalanceChanged;
        // The balance is read here if nothing has read it yet.
        if (IsCalletecCloudOnHere && optIn.AllowanceSnapshot == null) _ = optIn.RefreshAllowanceAsync();
    }

    /// <summary>
    /// Reacts to the watched account's balance and region.
    /// </summary>
    private void OnCalletecCloudBalanceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Same self-unsubscribe after disposal as the availability handler.
        if (_disposed)
        {
            if (_watchedBalance != null) _watchedBalance.PropertyChanged -= OnCalletecCloudBalanceChanged;
            return;
        }
        // A new balance snapshot can flip the no-credits state, so the start command, that flag
        // and the execution choice are re-read.
        if (e.PropertyName == nameof(CalletecCloudOptInViewModel.AllowanceSnapshot))
        {
            RaiseCanStart();
            OnPropertyChanged(nameof(HasNoCalletecCloudCredits));
            AnnounceExecutionChoiceChanged();
        }
        // The region affects the estimate, and the refresh is started without awaiting it.
        if (e.PropertyName == nameof(CalletecCloudOptInViewModel.IsNorthAmericaHome)) RefreshCloudTrainEstimateAsync();
    }

    /// <summary>The training-run-start credit outcome: the balance is read and there is none left.</summary>
    internal bool HasNoCalletecCloudCredits =>
        AsksForCalletecCloudTrain && _calletecCloudGpu?.CalletecCloudOptIn?.AllowanceSnapshot is { } snapshot &&
        snapshot.AvailableCredits <= 0m;

    /// <summary>The refusal notice for a start with no credits, offering to buy some.</summary>
    private Notice NoCreditsNotice(string body) => Notice.Decision(StartRefusedHeading, body,
        "Buy credits", () => BuyCreditsFromTrainCommand.Execute(null),
        "Not now", null, true);

    /// <summary>
    /// Generated as BuyCreditsFromTrainCommand, which the no-credits notice's "Buy credits" choice
    /// runs.
    /// </summary>
    [RelayCommand]
    private async Task BuyCreditsFromTrainAsync()
    {
        // Without a cloud section there is nowhere to buy, so nothing happens.
        CloudGpuViewModel? cloud = _calletecCloudGpu;
        if (cloud == null) return;
        // The buy command may only be ready after a fresh read of the account.
        if (!cloud.BuyCreditsCommand.CanExecute(null))
            await cloud.RefreshCalletecCloudAsync();
        // Still not executable after a fresh read: the failure is said and nothing opens.
        if (!cloud.BuyCreditsCommand.CanExecute(null))
        {
            SayCloudTrain(BuyCreditsCouldNotOpenCopy, true);
            return;
        }
        // The cloud section is shown before the buy command runs.
        _cloudGpuSurface?.Show();
        await cloud.BuyCreditsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Picks the Standard tier when training on a rented GPU with Calletec Cloud and no tier is chosen yet.
    /// </summary>
    private void EnsureCloudTierWhenTrainingOnCloud()
    {
        // Any failed condition leaves the tier alone. In particular a tier already chosen is never
        // overwritten.
        if (_calletecCloudGpu is not { UsesCalletecCloudBranding: true } || !IsCalletecCloudOnHere ||
            _calletecTierSelection == null || !string.IsNullOrEmpty(_calletecTierSelection.SelectedTierId) ||
            !TrainsOnARentedGpu) return;
        _calletecTierSelection.SetTier("standard");
    }

    /// <summary>
    /// Polls a kept train, or starts and polls a fresh one. Idempotent while a train is in hand: a
    /// second press at most re-joins the same run, and the press is recorded.
    /// </summary>
    private void BeginCalletecCloudTrain(bool pressed)
    {
        // A press while a train is in hand never starts a second run.
        if (_cloudTrainInFlight)
        {
            // A press while a train is in hand is recorded on the shown run.
            if (pressed && !_cloudTrainPressed)
            {
                // The press is recorded once, on the page and on the shown watch, and announced.
                _cloudTrainPressed = true;
                if (_shownCloudTrain is { } shownWatch) shownWatch.Pressed = true;
                AnnounceCloudTrainHoldChanged();
            }

            // The previous follow has finished but a run is shown, for instance one picked up by
            // RefreshShownCloudTrain. A new follow is set so CloudTrain tracks its end again.
            if (CloudTrain.IsCompleted && !_cloudTrainPressing && _shownCloudTrain is { } watch)
                CloudTrain = FollowCloudTrainAsync(watch);
            return;
        }

        // Not in hand: the whole start or take-up becomes CloudTrain.
        CloudTrain = TrainOnCalletecCloudAsync(pressed);
    }

    /// <summary>
    /// Takes up a kept train run onto this page's own watching. Returns <c>false</c> when there is
    /// nothing kept to take up, or a train is in hand.
    /// </summary>
    private bool WatchesKeptCloudTrain()
    {
        // When not in flight, the press goes to TrainOnCalletecCloudAsync, which re-reads
        // KeptCloudTrain and takes that run up.
        if (_cloudTrainInFlight || _calletecCloudGpu == null || KeptCloudTrain == null) return false;
        BeginCalletecCloudTrain(pressed: true);
        return true;
    }

    /// <summary>
    /// Starts a train run — or takes up a kept one — and follows it to its end, holding the run
    /// state while the start is in hand.
    /// </summary>
    private async Task TrainOnCalletecCloudAsync(bool pressed)
    {
        // Rechecked here because this method is awaited as CloudTrain and may be reached directly.
        if (_cloudTrainInFlight || _calletecCloudGpu == null) return;
        // Read once, so the choice between taking up and starting is fixed for this call.
        CalletecCloudJournalEntry? kept = KeptCloudTrain;
        // The flags are set before any await, so a second press sees _cloudTrainInFlight and
        // RefreshShownCloudTrain shows nothing while this press runs.
        _cloudTrainPressing = true;
        _cloudTrainTakingUp = kept?.JobId;
        string? takingUp = _cloudTrainTakingUp;
        _cloudTrainInFlight = true;
        // a start or taking-up has yet to tell its end
        _cloudTrainDelivered = false;
        // Asking is true only for a fresh start, whose cost is still to be asked.
        _cloudTrainAsking = kept == null;
        // The hold is taken only when the run state supports it. It is released once the run is
        // handed on, or in the finally block.
        _cloudTrainHold = (_runState as IRunInFlight)?.Hold();
        AnnounceCloudTrainHoldChanged();
        // Captured before the awaits, so the journal records the likeness on screen at the press.
        string? likeness = _identities?.Current?.Id;
        CalletecCloudTrainWatch? watch = null;
        bool pressOver = false;
        try
        {
            // An estimate is read first if none is held.
            if (_cloudTrainEstimate == null && _calletecEstimator != null)
                await RefreshCloudTrainEstimateAsync(CancellationToken.None);
            if (kept != null)
            {
                TakeUpCloudTrainJob(kept.JobId);
                BeginCloudTrainClock(kept.StartedAt);
                CloudTrainStatus = CloudTrainResumedCopy;
                _cloudTrainStartedHere = false;
                _cloudTrainPressed |= pressed;
                // A kept run is watched with no state and resuming false. A fresh start below
                // passes its reported state and resuming true.
                watch = _cloudTrainings?.Watch(kept, state: null, terminalReason: null, startedHere: false,
                    trigger: null, descriptor: null);
            }
            else
            {
                // null means the start was refused, declined or failed with its reason already
                // said. The return still runs the finally cleanup.
                CalletecCloudJobStartResult? started = await StartCloudTrainAsync();
                if (started == null) return;
                string jobId = started.JobId;
                // The saved project's folder is preferred, with the likeness's folder under the
                // projects root as the fallback.
                string filing = _cloudTrainProjectFolder ?? CloudTrainDeliveryFolder()!;
                CalletecCloudJournalEntry entry = new(jobId, "train-pipeline", _clock.GetUtcNow(), filing,
                    Filing: null, likeness);
                // Only a run still going is journalled for polling.
                if (_calletecJobStarter is ICalletecCloudJobPoll && !CalletecCloudJobStates.IsTerminal(started.State))
                    _cloudJobs?.Record(entry);
                // takingUp is moved to the new job so IsShownHere matches its events and the
                // CompareExchange below matches too.
                TakeUpCloudTrainJob(jobId);
                _cloudTrainTakingUp = jobId;
                takingUp = jobId;
                _cloudTrainStartedHere = true;
                _cloudTrainPressed |= pressed;
                BeginCloudTrainClock(_clock.GetUtcNow());
                // SayCloudTrainState gives a line or null; null falls back to the started copy.
                string? stated = SayCloudTrainState(started.State, started.HeldUntilMs);
                CloudTrainStatus = stated ?? CloudTrainStartedCopy;
                AnnounceCloudTrainHoldChanged();
                watch = _cloudTrainings?.Watch(entry, started.State, started.TerminalReason,
                    startedHere: true, trigger: _draft.Trigger, descriptor: _draft.Descriptor);
            }

            // No watching was made: the finally block clears the job fields because watch is null.
            if (watch == null)
            {
                AnnounceCloudTrainHoldChanged();
                return;
            }
            // The press is carried onto the watch, which outlives this method.
            watch.Pressed |= pressed;
            // Handed to the watching: the start's hold is let go.
            _cloudTrainPressing = false;
            _cloudTrainAsking = false;
            _cloudTrainHold?.Dispose();
            _cloudTrainHold = null;
            // Marks the press as over so the finally block skips its cleanup.
            pressOver = true;
            // Passed as taken, so the clock and status just set are kept.
            RefreshShownCloudTrain(watch);
            // Cleared only if the pressed train holds the slot still: a self-watched run's own
            // signal may already have cleared it.
            Interlocked.CompareExchange(ref _cloudTrainTakingUp, null, takingUp);
        }
        finally
        {
            // Reached on an early return or an exception: the press's flags and hold are undone.
            if (!pressOver)
            {
                _cloudTrainPressing = false;
                _cloudTrainTakingUp = null;
                _cloudTrainAsking = false;
                _cloudTrainHold?.Dispose();
                _cloudTrainHold = null;
                // A run handed to the watching is left be; otherwise the job shown for the press is cleared.
                if (watch == null)
                {
                    _cloudTrainJobId = null;
                    _cloudTrainStartedHere = false;
                    _cloudTrainPressed = false;
                    _cloudTrainLiveLine = null;
                }
                // Run after pressing is cleared, so a run watched for this likeness can be shown
                // again.
                RefreshShownCloudTrain();
                if (!_disposed) AnnounceCloudTrainHoldChanged();
            }
        }
        // Following happens outside the try, so a start that threw is never followed.
        if (watch != null) await FollowCloudTrainAsync(watch);
    }

    /// <summary>
    /// Takes up a named job as the one this page shows, with its delivery not yet told.
    /// </summary>
    private void TakeUpCloudTrainJob(string jobId)
    {
        // A newly taken-up job has not told its delivery yet.
        _cloudTrainDelivered = false;
        _lastShownCloudTrainJobId = jobId;
        _cloudTrainJobId = jobId;
    }

    /// <summary>
    /// Waits for a train run to end, then refreshes what is shown.
    /// </summary>
    private async Task FollowCloudTrainAsync(CalletecCloudTrainWatch watch)
    {
        // Completes when the run ends, after which the shown run may change or clear.
        await watch.Ended;
        RefreshShownCloudTrain();
        if (!_disposed) AnnounceCloudTrainHoldChanged();
    }

    /// <summary>
    /// Asks the cost of a train run, saves the project and starts the run. Returns <c>null</c> when
    /// there are no credits, the cost is declined or unpriced, or the start fails, with the reason said.
    /// </summary>
    private async Task<CalletecCloudJobStartResult?> StartCloudTrainAsync()
    {
        // Cleared so a folder from an earlier start is never used for this one's filing.
        _cloudTrainProjectFolder = null;
        if (await _calletecCloudGpu!.ReadsNoCalletecCloudCreditsAsync())
        {
            // With no credits the start is refused before any cost is asked.
            const string noCreditsSentence = "A Calletec Cloud run can't start with 0 credits.";
            SayCloudTrain(noCreditsSentence, failed: true, box: NoCreditsNotice(noCreditsSentence));
            return null;
        }
        CalletecCloudJobStartResult? started;
        try
        {
            // The request is quoted from the current plan.
            var quoted = CloudTrainQuoteRequest();
            JobRequest? set;
            // The loop exits only when the plan after saving matches the one quoted. If saving
            // changes the input, the new plan's cost is asked again.
            while (true)
            {
                var answer = await DradeDor.Sections.CloudGpu.CalletecCloudCostAsk.AskAsync(_calletecJobStarter, _notice, quoted,
                    "Start training", "This training", true);
                if (answer == DradeDor.Sections.CloudGpu.CalletecCloudCostAsk.Answer.Declined)
                {
                    CloudTrainStatus = CloudTrainCostDeclinedCopy;
                    return null;
                }
                if (answer == DradeDor.Sections.CloudGpu.CalletecCloudCostAsk.Answer.Unpriced)
                {
                    SayCloudTrain(CloudTrainCostUnknownCopy, failed: true);
                    return null;
                }
                // Asking is over while the project saves.
                _cloudTrainAsking = false;
                AnnounceCloudTrainHoldChanged();
                // The project is saved only after the cost is accepted, so a decline never saves.
                set = await CloudTrainSetAsync();
                var now = CloudTrainQuoteRequest();
                if (SameStart(quoted, now)) break;
                // The plan moved while the cost was asked: it is asked again.
                quoted = now;
                _cloudTrainAsking = true;
                AnnounceCloudTrainHoldChanged();
            }
            // The run started is the accepted quote, with the acceptance and the saved request.
            started = await _calletecCloudGpu.TryStartCalletecCloudTrainJobAsync(quoted, CloudAcceptanceForTheRun(), set);
        }
        catch (ProjectDocumentWriteException refused)
        {
            // A refused project write is said as its own message.
            SayCloudTrain(refused.Message, failed: true);
            return null;
        }
        catch (RevokedModelException spoken)
        {
            SayCloudTrain(spoken.Message, failed: true);
            return null;
        }
        catch (CalletecCloudStartRefusedException refused)
        {
            // A refusal's sentence gets its reference appended.
            SayCloudTrain(refused.Sentence + CalletecCloudStartFailure.ReferenceSentence(refused.ReferenceId),
                failed: true);
            return null;
        }
        catch (CalletecCloudStartFailedException failure)
        {
            // A failed start gets the generic copy plus its reference.
            SayCloudTrain(CloudStartFailedCopy + CalletecCloudStartFailure.ReferenceSentence(failure.ReferenceId),
                failed: true);
            return null;
        }
        catch (PhotographsNotSentException notSent)
        {
            // Photographs not sent say their own message plus a reference.
            SayCloudTrain(notSent.Message + CalletecCloudStartFailure.ReferenceSentence(notSent.ReferenceId),
                failed: true);
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Other exceptions become the generic failure below. Cancellation is not caught and
            // propagates.
            started = null;
        }
        // A null start, whether thrown or returned, is said once here.
        if (started == null) SayCloudTrain(CloudStartFailedCopy, failed: true);
        return started;
    }

    /// <summary>Whether two start requests ask for the same lane and the same input.</summary>
    private static bool SameStart(CalletecCloudJobStartRequest quoted, CalletecCloudJobStartRequest now)
    {
        // Inputs are compared by raw JSON text with ordinal comparison, so different whitespace or
        // property order counts as a changed plan. Two null inputs match.
        string? text = quoted.Input is { } beforeInput ? beforeInput.GetRawText() : null;
        return quoted.Lane == now.Lane && string.Equals(
            text,
            now.Input is { } nowInput ? nowInput.GetRawText() : null,
            StringComparison.Ordinal);
    }

    /// <summary>Announces the lines, estimate and commands that read the hold.</summary>
    private void AnnounceCloudTrainHoldChanged()
    {
        // Every property that reads the in-flight flags or the shown run is raised together.
        OnPropertyChanged(nameof(RunInFlightLine));
        OnPropertyChanged(nameof(RunInFlightLineShort));
        OnPropertyChanged(nameof(ShowEstimate));
        OnPropertyChanged(nameof(StartLabel));
        OnPropertyChanged(nameof(CanStopCloudTrain));
        AnnounceCloudTrainStartedBar();
        // Keeps the stop command in step with CanStopCloudTrain.
        StopCloudTrainCommand.NotifyCanExecuteChanged();
        AnnounceCloudTrainEstimate();
        // The start command's availability also depends on the hold.
        RaiseCanStart();
    }

    /// <summary>Marks a result handle as a likeness's with a <c>likeness=1</c> query.</summary>
    internal static string? LikenessHandle(string? resultHandle) =>
        string.IsNullOrWhiteSpace(resultHandle)
            ? resultHandle
            : resultHandle + (resultHandle.Contains('?', StringComparison.Ordinal) ? "&" : "?") + "likeness=1";

    /// <summary>Saves the project and builds the train request with its carried-over age confirmations and pictured consent.</summary>
    private async Task<JobRequest?> CloudTrainSetAsync()
    {
        // With no project documents, no request is built and null is returned.
        if (_projectDocuments == null) return null;
        // Saved under the current identity's name, else the typed name trimmed.
        string projectPath = await _projectDocuments.SaveAsync(_draft, _identities?.Current?.Name ?? Name.Trim(), CancellationToken.None);
        // Kept for TrainOnCalletecCloudAsync, which files the journal entry under it.
        _cloudTrainProjectFolder = Path.GetDirectoryName(projectPath);
        // Snapshotted so the awaits below work on a fixed set of included images.
        DraftImage[] inSet = _draft.IncludedImages.ToArray();
        IReadOnlySet<string> confirmed = await PassageAutoStarter.CarriedAgeConfirmationsAsync(
            projectPath, inSet, _ageQuestion.Confirmed, CancellationToken.None);
        Dictionary<string, string> parameters = new(StringComparer.Ordinal) { ["project"] = projectPath };
        // Added only when there are confirmations to format.
        if (AgeScreenGate.FormatConfirmed(confirmed) is { } confirmedNames)
            parameters["ageConfirmedPhotographs"] = confirmedNames;
        // The project's own likeness id is preferred over the draft's. An empty id is left out.
        if ((PicturedConsentEnforcement.ProjectLikenessId(projectPath) ?? _draft.LikenessId) is { Length: > 0 } likeness)
            parameters["picturedConsentLikenessId"] = likeness;
        return new JobRequest("train-pipeline") { Parameters = parameters };
    }

    /// <summary>The train run's folder on this machine: the likeness's own folder under the projects root.</summary>
    private string? CloudTrainDeliveryFolder()
    {
        // null unless there is a non-empty projects root and a current identity.
        string? root = _dataRoot?.Current?.ProjectsRoot;
        return root is { Length: > 0 } && _identities?.Current is { } identity
            ? Path.Combine(root, identity.Id)
            : null;
    }

    /// <summary>Says an outcome in the status line and the notice.</summary>
    private void SayCloudTrain(string sentence, bool failed, Notice? box = null, bool latch = true)
    {
        // The status line is set even after disposal, but no notice is raised then.
        CloudTrainStatus = sentence;
        if (_disposed) return;
        // A given box, such as the no-credits decision, replaces the default notice.
        RaiseAndLatch(box ?? (failed
            ? Notice.DeadEnd(GestureFailedHeading, sentence)
            : Notice.Answer(GestureAnsweredHeading, sentence)));
        // A failure while a train is still in hand keeps its notice.
        if (latch && failed && _cloudTrainInFlight && _notice?.Current is { } latched)
        {
            // Kept so the in-flight hold lines can show the failure notice.
            _cloudTrainFailureBox = latched;
            AnnounceCloudTrainHoldChanged();
        }
    }

    /// <summary>The training-speed cards, least first.</summary>
    public IReadOnlyList<PresetCardViewModel> Qualities { get; }

    /// <summary>The card the draft's preset selects.</summary>
    public PresetCardViewModel? SelectedQuality
    {
        // null when no card carries the draft's preset.
        get => Qualities.FirstOrDefault(card => card.Preset == _draft.TrainingSettings.Preset);
        set
        {
            // Null or the same preset is ignored, so nothing is recomputed needlessly.
            if (value == null || value.Preset == _draft.TrainingSettings.Preset) return;
            _draft.ChoosePreset(value.Preset);
            OnPropertyChanged();
            // The preset change is recomputed once the draft holds it.
            Recompute();
        }
    }

    /// <summary>
    /// An untouched new likeness (no photographs, no trigger, default settings) opens on the fast preset.
    /// Anything else is a choice already made (or work already begun) and is left alone.
    /// </summary>
    private void OpenANewLikenessOnFaster()
    {
        // Any photograph, removal, trigger, photographs step or non-default setting counts as work
        // begun and leaves the preset alone.
        if (_draft.Images.Count > 0 || _draft.TakenOut.Count > 0 || !string.IsNullOrWhiteSpace(_draft.Trigger) ||
            _draft.PhotographsStep != null || !IsTheUntouchedDefault(_draft.TrainingSettings)) return;
        // Fast is chosen only after every untouched check above passes.
        _draft.ChoosePreset(TrainingPreset.Fast);
    }

    /// <summary>Whether the settings are the plain defaults or the standard preset's.</summary>
    private bool IsTheUntouchedDefault(TrainingSettings settings) =>
        settings == new TrainingSettings() ||
        settings == TrainingSettings.ForPreset(TrainingPreset.Balanced) ||
        settings == _draft.SettingsForPreset(TrainingPreset.Balanced);

    /// <summary>
    /// The time shown beside the estimate, in words.
    /// </summary>
    public string HonestTime
    {
        get
        {
            // A local run converts the plan's minutes to seconds, so 12 minutes is described from
            // 720. An em dash is shown when Describe gives nothing.
            if (!EstimatesARentedRun)
                return HonestDuration.Describe(_plan.EstMinutes * 60d) ?? "—";
            // A rented run uses the selected rented card's minutes, or an em dash when there is
            // none.
            int? minutes = SelectedRentedCard?.EstimatedMinutes;
            return minutes != null ? TrainingExecutionChoiceCopy.RentedTime(minutes.Value) : "—";
        }
    }

    /// <summary>The whole time estimate as one sentence.</summary>
    public string Estimate => ComposeEstimate().Item1;

    /// <summary>The estimate's figure.</summary>
    public string EstimateFigure => ComposeEstimate().Item2;
}
