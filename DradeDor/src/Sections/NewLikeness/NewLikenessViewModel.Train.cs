/*
 * Drives the Train card: it asks for a cloud time estimate, turns polled job states into a live
 * line, folds the photo-consent and upload-agreement card once both hold, and gates the start of
 * training on an age screen of every kept photograph. Only the newest estimate reply lands,
 * because a generation counter drops older ones. A start goes through BeginOnceTheAgesAreChecked,
 * which makes hand-out copies, judges each photograph's path off the UI thread, may record an
 * attestation for frames refused as underage, then calls Begin with the content hashes judged
 * adult. Judgements are kept in _agesJudged by path across checks, and each state change reaches
 * bindings through OnPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Consent;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Core.Consent;
using Calletec.Core.Cloud;
using Calletec.Core.Safeguards;
using Calletec.Worker.Safeguards;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The Train card: the cloud estimate and live line, the consent it waits on, and the age-screen gate
/// it passes before it begins.
/// </summary>
public sealed partial class NewLikenessViewModel
{
    /// <summary>
    /// The estimate's sentence, or <c>null</c> before the first reading is back.
    /// </summary>
    public string? CloudTrainEstimateLine =>
        _cloudTrainEstimate is null
            ? null
            : CalletecCloudTimeCopy.EstimateLine("this training", _cloudTrainEstimate, _clock.GetLocalNow());

    /// <summary>
    /// Returns null whenever there is no estimate, so the advice never shows without one even
    /// though it is held in a separate field.
    /// </summary>
    public string? CloudTrainAdviceLine => _cloudTrainEstimate is null ? null : _cloudTrainAdviceLine;

    /// <summary>
    /// Needs the Train step and the cloud train choice, and hides while a cloud run is in flight.
    /// </summary>
    public bool ShowsCloudTrainEstimate =>
        IsTrainStep && AsksForCalletecCloudTrain && !_cloudTrainInFlight && _cloudTrainEstimate is not null;

    /// <summary>
    /// The advice belongs to the estimate group, so it shows only with the estimate.
    /// </summary>
    public bool ShowsCloudTrainAdvice => ShowsCloudTrainEstimate && CloudTrainAdviceLine is not null;

    /// <summary>
    /// The live line's text alone.
    /// </summary>
    internal string? CloudTrainLiveLine => _cloudTrainLiveLine;

    /// <summary>
    /// A new generation number is taken before anything else, so even a call that returns early
    /// makes any older reply still in flight be dropped. Example: call A takes generation 1 and
    /// call B takes 2; when A's reply arrives, 1 != 2, so A's result is discarded.
    /// </summary>
    public async Task RefreshCloudTrainEstimateAsync(CancellationToken cancellationToken = default)
    {
        var generation = Interlocked.Increment(ref _cloudTrainEstimateGeneration);
        if (_calletecEstimator is null || !IsCalletecCloudTrainReady)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the calling context, so the fields below are written and
        // the changes raised there.
        var (estimate, advice) = await CalletecCloudTimeReader
            .ReadAsync(_calletecEstimator, CloudTrainEstimateRequest(), false, cancellationToken)
            .ConfigureAwait(true);
        // A stale or post-disposal reply is discarded, and the previous estimate stays in place.
        if (generation != Volatile.Read(ref _cloudTrainEstimateGeneration) || _disposed)
        {
            return;
        }

        _cloudTrainEstimate = estimate;
        _cloudTrainAdviceLine = advice;
        AnnounceCloudTrainEstimate();
    }

    /// <summary>
    /// Uses the same lane as the quote request, or the default lane when it has none, and a
    /// placement picked by the home-region flag.
    /// </summary>
    internal CalletecCloudEstimateRequest CloudTrainEstimateRequest() => new()
    {
        Kind = "train-pipeline",
        Lane = CloudTrainQuoteRequest().Lane.GetValueOrDefault(),
        Placement = CalletecCloudTimeReader.TrainPlacementFor(IsNorthAmericaHomeHere),
        // 0 reads as unknown, not as a count.
        Steps = _plan.TotalSteps > 0 ? _plan.TotalSteps : null,
        Photographs = _plan.IncludedImages > 0 ? _plan.IncludedImages : null,
    };

    /// <summary>
    /// Counts as not North America whenever the cloud GPU section or its opt-in is missing.
    /// </summary>
    private bool IsNorthAmericaHomeHere =>
        _calletecCloudGpu?.CalletecCloudOptIn?.IsNorthAmericaHome ?? false;

    /// <summary>
    /// All four are raised together because the Shows flags derive from the same estimate field.
    /// Raising only the lines would leave the visibility flags stale in bindings.
    /// </summary>
    private void AnnounceCloudTrainEstimate()
    {
        OnPropertyChanged(nameof(CloudTrainEstimateLine));
        OnPropertyChanged(nameof(CloudTrainAdviceLine));
        OnPropertyChanged(nameof(ShowsCloudTrainEstimate));
        OnPropertyChanged(nameof(ShowsCloudTrainAdvice));
    }

    /// <summary>
    /// Starts the cloud run's clock at the press and clears the previous job's held state and live line.
    /// </summary>
    private void BeginCloudTrainClock(DateTimeOffset pressedAt)
    {
        // Both start at the press. _cloudTrainSince moves forward only when a run comes back from
        // held.
        _cloudTrainPressedAt = pressedAt;
        _cloudTrainSince = pressedAt;
        _cloudTrainSeenHeld = false;
        _cloudTrainLiveLine = null;
    }

    /// <summary>
    /// Turns one polled job state into the live line. A held job counts from the press and names its
    /// <c>until</c>; running counts from when the run resumed. Returns the held line for the caller's
    /// status wording, or <c>null</c> while running.
    /// </summary>
    private string? SayCloudTrainState(string? state, long? heldUntilMs)
    {
        // A missing or terminal state leaves the live line as it was and returns null.
        if (state is null || CalletecCloudJobStates.IsTerminal(state))
        {
            return null;
        }

        var now = _clock.GetUtcNow();
        string? held = null;
        string line;
        // A held line counts from the press and converts the job's hold-until time, given in Unix
        // milliseconds, to local time when present.
        if (state == "held")
        {
            _cloudTrainSeenHeld = true;
            held = CalletecCloudTimeCopy.HeldLine(
                "this training",
                _cloudTrainEstimate,
                Local(_cloudTrainPressedAt),
                heldUntilMs is { } until ? Local(DateTimeOffset.FromUnixTimeMilliseconds(until)) : null,
                Local(now));
            line = held;
        }
        else
        {
            // Only the first running poll after a held spell resets the start point. Example:
            // pressed at 10:00, held until 10:20, first running poll at 10:21; the running line
            // counts from 10:21, and later polls keep that start.
            if (_cloudTrainSeenHeld)
            {
                _cloudTrainSeenHeld = false;
                _cloudTrainSince = now;
            }

            line = CalletecCloudTimeCopy.RunningLine(
                "this training", _cloudTrainEstimate, Local(_cloudTrainSince), Local(now));
        }

        // When a poll yields the same text, nothing is raised. After disposal, the text is still
        // stored but no change is announced.
        if (!string.Equals(line, _cloudTrainLiveLine, StringComparison.Ordinal))
        {
            _cloudTrainLiveLine = line;
            if (!_disposed)
            {
                OnPropertyChanged(nameof(RunInFlightLine));
                AnnounceCloudTrainStartedBar();
            }
        }

        return held;
    }

    /// <summary>
    /// Every time handed to the copy helpers is put in the clock's one local zone.
    /// </summary>
    private DateTimeOffset Local(DateTimeOffset at) =>
        TimeZoneInfo.ConvertTime(at, _clock.LocalTimeZone);

    /// <summary>The signed-in cloud account, else the upload consent's account.</summary>
    public string? SignedInAccount =>
        _calletecCloudSession?.AccountId is { Length: > 0 } account ? account : UploadConsentAccount;

    /// <summary>
    /// When the draft already had a different, non-empty likeness id, the stored agreement is moved
    /// to the trained id under the current account, and the store's result is returned. With no
    /// store, no prior id, or the same id, there is nothing to move and it reports true.
    /// </summary>
    private bool AdoptTheAgreement(string trainedLikenessId)
    {
        if (_agreements is not null)
        {
            var prior = _draft.LikenessId;
            if (prior is not null && prior.Length > 0 && !string.Equals(prior, trainedLikenessId, StringComparison.Ordinal))
            {
                return _agreements.Adopt(prior, trainedLikenessId, SignedInAccount);
            }
        }

        return true;
    }

    public string? UploadAgreementNotSaved { get; private set; }
    /// <summary>
    /// Needs all three together: the agreement can continue, pictured consent is given, and no
    /// import is running.
    /// </summary>
    public bool CanAcceptPhotographs => UploadAgreement.CanContinue && PicturedConsentGiven && !IsImporting;

    /// <summary>
    /// Consent counts as given unless a connected flow says it does not consent, so a null or
    /// disconnected flow never blocks.
    /// </summary>
    private bool PicturedConsentGiven => PicturedConsent is not { IsConnected: true, Consents: false };

    /// <summary>
    /// Names what is missing (consent only, the agreement only, or both). It is null while
    /// importing or when nothing is missing.
    /// </summary>
    public string? PhotographActionsHint => IsImporting
        ? null
        : UploadAgreement.CanContinue
            ? PicturedConsentGiven ? null : PhotographActionsConsentHint
            : PicturedConsentGiven ? PhotographActionsAgreementHint : PhotographActionsBothHint;

    public string? ConsentCardLineText => PicturedConsent?.IsConnected is true
        ? ConsentCardLine
        : ConsentCardLineOneTick;

    /// <summary>
    /// When nothing blocks adding photographs, the add tip falls back to the drag tip and the
    /// folder tip shows nothing.
    /// </summary>
    public string AddPhotographsTip => PhotographActionsHint ?? DragTip;
    public string? ChooseFolderTip => PhotographActionsHint;

    public TrainingAgeWarningViewModel AgeWarning => _ageWarning;

    public PicturedConsentFlow? PicturedConsent { get; private set; }

    /// <summary>On once every row holds and no row here waits for a tick.</summary>
    public bool ConsentFolded => PicturedConsent is { IsConnected: true, Consents: true, HasRecorded: true, ShowsNotRecordedLine: false }
        && UploadAgreement.CanContinue && UploadAgreementNotSaved is null && !_consentOpened;

    public bool ConsentUnfolded => !ConsentFolded;
    /// <summary>
    /// The null-forgiving operator holds because ConsentFolded requires a connected flow. The
    /// summary is empty unless the card is folded and a recorded time exists.
    /// </summary>
    public string ConsentSummary => ConsentFolded && PicturedConsent!.RecordedAt is { } recordedAt
        ? ConsentCopy.AgreedAndConsentedSummary(recordedAt) : string.Empty;

    [RelayCommand]
    private void OpenConsent()
    {
        // Opening only applies from the folded state. _consentOpened then keeps the card unfolded
        // even though every row holds.
        if (!ConsentFolded)
        {
            return;
        }

        _consentOpened = true;
        RaiseConsentFold();
    }

    private void RaiseConsentFold()
    {
        // With no consent flow, nothing is raised, including the choose reason.
        if (PicturedConsent is null)
        {
            return;
        }

        // When consent or the agreement falls away, the manual open flag is cleared, so the card
        // folds by itself once both hold again.
        if (!PicturedConsent.Consents || !UploadAgreement.CanContinue)
        {
            _consentOpened = false;
        }

        OnPropertyChanged(nameof(ConsentFolded));
        OnPropertyChanged(nameof(ConsentUnfolded));
        OnPropertyChanged(nameof(ConsentSummary));
        OnPropertyChanged(nameof(ConsentCardLineText));
        RaiseChooseReason();
    }

    public bool NeedsPicturedConsent => PicturedConsent is { IsConnected: true, PermitsStart: false };

    /// <summary>
    /// The command's CanExecute reads NeedsPicturedConsent. The method checks it again before going
    /// back to the Choose step.
    /// </summary>
    [RelayCommand(CanExecute = nameof(NeedsPicturedConsent))]
    private void GoToConsent()
    {
        if (!NeedsPicturedConsent)
        {
            return;
        }

        GoTo(NewLikenessStep.Choose);
    }

    /// <summary>
    /// Null means the age warning raises no refusal. Otherwise the cloud refusal text points the
    /// user to training on this computer.
    /// </summary>
    private string? AgeCheckRefusal => AgeWarning.PermitsStart
        ? null
        : "Training in the cloud needs every photograph age-checked on this computer first. Choose This computer under Where it trains to train here.";

    /// <summary>Re-reads the start gate whenever the age warning or the age question changes.</summary>
    private void WatchAgeWarning()
    {
        // Only a PermitsStart change re-reads the start gate; the warning's other properties are
        // ignored.
        _ageWarning.PropertyChanged += (_, e) =>
        {
            if (string.Equals(e.PropertyName, nameof(TrainingAgeWarningViewModel.PermitsStart), StringComparison.Ordinal))
            {
                RaiseCanStart();
            }
        };

        // An age question change moves both the start gate and the shown check line.
        _ageQuestion.Changed += (_, _) =>
        {
            RaiseCanStart();
            RaiseAgeCheckLine();
        };
        // A change to the draft while an answer stands keeps that answer to the new set.
        _draft.Changed += (_, _) =>
        {
            // Posted to the dispatcher, so it runs later and not inside the draft's Changed event.
            if (_ageQuestion.Stands)
            {
                _dispatcher.Post(KeepTheAgeQuestionToTheSet);
            }
        };
    }

    private void AttachCloudAgeScreen(ICloudAgeScreen screen) => _ageWarning.CloudScreen = screen;

    /// <summary>The active draft's age question.</summary>
    public TrainingAgeQuestionViewModel AgeQuestion => _ageQuestion;

    /// <summary>
    /// The age question's start line, or <c>null</c> when nothing holds.
    /// </summary>
    public string? AgeCheckLine => _ageQuestion.StartLine;

    /// <summary>
    /// On while the check's own words are worth saying: the start refusal, the preparing line and a
    /// run in flight each own the card while they stand.
    /// </summary>
    public bool ShowAgeCheckLine => AgeCheckLine is not null && !ShowStartRefusal && !ShowPreparingLine && !IsRunInFlight;

    /// <summary>The age question's start line while it holds the start, else <c>null</c>.</summary>
    private string? AgeQuestionRefusal => _ageQuestion.HoldsStart ? _ageQuestion.StartLine : null;

    /// <summary>
    /// Attaching a screen turns the age gate on. Without one, a start calls Begin directly.
    /// </summary>
    private void AttachAgeScreen(TrainingAgeScreen screen) => _ageScreen = screen;
    private void AttachDataRoot(IDataRootStore dataRoot) => _dataRoot = dataRoot;
    private void AttachPhotographReader(IPhotographReader reader) => _photographReader = reader;

    /// <summary>
    /// Both are raised because ShowAgeCheckLine depends on AgeCheckLine.
    /// </summary>
    private void RaiseAgeCheckLine()
    {
        OnPropertyChanged(nameof(AgeCheckLine));
        OnPropertyChanged(nameof(ShowAgeCheckLine));
    }

    /// <summary>
    /// The path the screen reads for a photograph: its prepared copy, else the hand-out copy made this
    /// start, else its copy under the projects root when on disk, else the original.
    /// </summary>
    private string ScreenedPathOf(DraftImage image)
    {
        if (image.PreparedPath is { } prepared)
        {
            return prepared;
        }

        // A hand-out entry wins even when its copy is null, and the original path is then read.
        // The dictionary is rebuilt at each start.
        if (_handedOut.TryGetValue(image.Analysis.Path, out var handedOutCopy))
        {
            return handedOutCopy ?? image.Analysis.Path;
        }

        // A copy under the projects root is used only when it exists on disk; otherwise the lookup
        // falls through to the original.
        if (_dataRoot?.Current?.ProjectsRoot is { Length: > 0 } projectsRoot)
        {
            var metadataCopy = BackendPhotographReader.CopyPathFor(projectsRoot, image.Analysis.Path, FoldsCase);
            if (File.Exists(metadataCopy))
            {
                return metadataCopy;
            }
        }

        return image.Analysis.Path;
    }

    /// <summary>
    /// Runs the age screen before training begins. With no screen attached, training begins at once.
    /// </summary>
    private void BeginOnceTheAgesAreChecked()
    {
        // With no screen, Begin gets null instead of a set of adult hashes.
        if (_ageScreen is not { } screen)
        {
            Begin(null);
            return;
        }

        if (_ageQuestion.IsChecking)
        {
            // The spin is up; pressing again does not start a second read of the same ages.
            return;
        }

        // The running task is kept in AgeCheck, and this method returns without awaiting it.
        AgeCheck = CheckTheAgesThenBeginAsync(screen);
    }

    /// <summary>
    /// The null-conditional makes a stop request with no check running do nothing.
    /// </summary>
    private void StopTheAgeCheck(object? sender, EventArgs e) => _ageCheckStop?.Cancel();

    /// <summary>
    /// Makes a readable hand-out copy of every kept photograph that needs one, once per source path,
    /// keyed on that path.
    /// </summary>
    private async Task MakeTheHandOutCopiesAsync(DraftImage[] kept, CancellationToken cancellationToken)
    {
        // A fresh dictionary replaces the previous start's copies before any early return, so
        // ScreenedPathOf never reads copies from an earlier start.
        var handedOut = new Dictionary<string, string?>(StringComparer.Ordinal);
        _handedOut = handedOut;
        if (_photographReader is not { } reader || _dataRoot?.Current?.ProjectsRoot is not { Length: > 0 })
        {
            return;
        }

        // Paths are made distinct by ordinal comparison, so two kept images from one source are
        // copied once. Each copy is awaited in turn, one after another.
        foreach (var path in kept.Where(image => image.NeedsHandOutCopy).Select(image => image.Analysis.Path).Distinct(StringComparer.Ordinal).ToArray())
        {
            handedOut[path] = await reader.ReadableCopyAsync(path, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <param name="screen">Reached only through the gate, where this is not null.</param>
    private async Task CheckTheAgesThenBeginAsync(TrainingAgeScreen screen)
    {
        // Snapshots the kept images so a later comparison can tell whether the set changed during
        // the check.
        var kept = _draft.IncludedImages.ToArray();
        // The background judge works from a copy of the cached judgements rather than the live
        // dictionary.
        var judged = new Dictionary<string, AgeScreenOutcome>(_agesJudged, StringComparer.Ordinal);
        Progress<AgeScreenProgress>? progress;

        IReadOnlyList<AgeScreenOutcome>? outcomes;
        (AttestedPhotograph Photograph, string OnDiskSha256)[] owned = [];
        using (var stop = new CancellationTokenSource())
        {
            // Removing the handler before adding it leaves exactly one StopRequested handler
            // across repeated checks.
            _ageCheckStop = stop;
            _ageQuestion.StopRequested -= StopTheAgeCheck;
            _ageQuestion.StopRequested += StopTheAgeCheck;
            _ageQuestion.IsChecking = true;
            // Progress captures the context it is created on, so the done/total pair reaches the
            // question there.
            progress = new Progress<AgeScreenProgress>(done =>
                _ageQuestion.Checked = (done.Done, done.Total));
            var stopped = false;
            try
            {
                try
                {
                    // The hand-out copies come first, so the screen reads the bytes that will be trained.
                    await MakeTheHandOutCopiesAsync(kept, stop.Token).ConfigureAwait(true);
                    // Read and judged off the UI thread. Earlier judgements carry over, keyed on path.
                    var photographs = kept.Select(ScreenedPathOf).ToArray();
                    outcomes = await Task.Run(
                        () => TrainingAgeReadings.JudgeAsync(screen, photographs, judged, progress, stop.Token))
                        .ConfigureAwait(true);
                    foreach (var outcome in outcomes)
                    {
                        _agesJudged[outcome.Path] = outcome;
                    }

                    // With an attested answer, the owners of the refused frames are read so their
                    // photographs can be named on the record.
                    var owners = _ageQuestion.IsAttested
                        ? OwnersOfTheRefused(outcomes, kept, AttestedSha256(screen, out _))
                        : [];
                    // Owners are read only when there are some. The token is checked again after
                    // the read, so a stop during it still counts as a stop.
                    if (owners.Length != 0)
                    {
                        owned = await Task.Run(() => TheOwnersPhotographs(owners, stop.Token), stop.Token)
                            .ConfigureAwait(true);
                        stop.Token.ThrowIfCancellationRequested();
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // Reached only when this check's own token was cancelled. Any other
                    // cancellation goes to the general catch and ends as a failed check.
                    outcomes = null;
                    stopped = true;
                }
                catch (Exception fault)
                {
                    // A photograph that will not judge is not screened, and an unscreened set does not
                    // start.
                    System.Diagnostics.Trace.TraceWarning("age screen could not look: {0}: {1}", fault.GetType().Name, fault.Message);
                    // Null outcomes lead to the dead-end notice below.
                    outcomes = null;
                }
            }
            finally
            {
                // Cleared in finally, so the spin and the stop handle drop however the judging
                // ends.
                _ageCheckStop = null;
                _ageQuestion.IsChecking = false;
            }

            // A stop is reported on the question, not as a failure, so no notice shows.
            if (stopped)
            {
                // Stopped means stopped: the spin drops and the gate waits for another answer.
                _ageQuestion.WasStopped = true;
                RaiseAgeCheckLine();
                return;
            }

            if (outcomes is null)
            {
                // Nothing usable was judged, so training does not start and a dead-end notice is
                // raised.
                RaiseAndLatch(Notice.DeadEnd(
                    GestureFailedHeading,
                    "Calletec could not age-check your photographs, so training did not start. Open Settings, under Runtime and models. Verify models says which weights are on this machine, and Repair runtime reinstalls the training tools."));
                return;
            }

            foreach (var outcome in outcomes)
            {
                _agesJudged[outcome.Path] = outcome;
            }

            // The snapshot is compared, item by item in order, with the current set. Any add,
            // removal or reorder starts a fresh check, which reuses the judgements just cached.
            if (!kept.SequenceEqual(_draft.IncludedImages))
            {
                // The set changed while the ages were read, so the check runs again.
                BeginOnceTheAgesAreChecked();
                return;
            }

            // An unreadable store gives an empty set and sets attestationsRead to false.
            var attested = AttestedSha256(screen, out var attestationsRead);
            var decision = AgeScreenGate.Decide(outcomes, _ageQuestion.Confirmed, attested);
            // Unread attestations stop the start only when an underage refusal exists; otherwise
            // an empty set loses nothing.
            if (RefusedOnUnreadAttestations(decision, attestationsRead))
            {
                return;
            }

            // Collects the content hashes of frames refused as underage. Refusals for other
            // reasons play no part in the attestation.
            var underTheLine = decision.Refused
                .Where(outcome => outcome.Reason == AgeScreenReason.UnderTheRefusalLine)
                .Select(outcome => outcome.ContentSha256)
                .ToArray();
            // Recorded only when the answer covers the frames refused as underage.
            if (!decision.Permits && underTheLine.Length != 0 && _ageQuestion.CoversUnderTheLine(underTheLine))
            {
                // A failed record ends with the same dead-end notice as an unscreened set.
                if (!RecordTheAttestation(screen, decision, owned))
                {
                    RaiseAndLatch(Notice.DeadEnd(
                        GestureFailedHeading,
                        "Calletec could not age-check your photographs, so training did not start. Open Settings, under Runtime and models. Verify models says which weights are on this machine, and Repair runtime reinstalls the training tools."));
                    return;
                }

                // The attestations are read back after saving, so the new record is counted in the
                // second decision.
                decision = AgeScreenGate.Decide(
                    outcomes, _ageQuestion.Confirmed, AttestedSha256(screen, out attestationsRead));
                if (RefusedOnUnreadAttestations(decision, attestationsRead))
                {
                    return;
                }
            }

            if (!decision.Permits)
            {
                // Still refused, so the question is put to the user for the kept set with this
                // decision.
                AskTheAgeQuestion(kept, decision);
                return;
            }

            // Permitted, so the standing answer is cleared before the general start gate is
            // checked.
            _ageQuestion.Clear();
            if (!CanStart)
            {
                ExplainRefusal();
                return;
            }

            // Begin receives, as an ordinal set, only the content hashes whose verdict is Adult.
            Begin(new HashSet<string>(
                decision.Outcomes.Where(outcome => outcome.Verdict == AgeScreenVerdict.Accepted).Select(outcome => outcome.ContentSha256),
                StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Returns the hashes the stored attestations cover, or an empty set with no store. An IO or
    /// access failure also gives an empty set but sets read to false, so callers can tell none from
    /// unreadable.
    /// </summary>
    private static HashSet<string> AttestedSha256(TrainingAgeScreen screen, out bool read)
    {
        read = true;
        try
        {
            return screen.Attestations is { } attestations
                ? new HashSet<string>(AgeAttestations.CoveredSha256(attestations.List()), StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
        {
            read = false;
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The attestations could not be read while a frame was refused as underage, so which refusals an
    /// attestation covers cannot be told, and training does not start.
    /// </summary>
    private bool RefusedOnUnreadAttestations(AgeScreenDecision decision, bool attestationsRead)
    {
        // There is nothing to refuse when the store was read or no frame was refused as underage.
        if (attestationsRead
            || !decision.Refused.Any(outcome => outcome.Reason == AgeScreenReason.UnderTheRefusalLine))
        {
            return false;
        }

        RaiseAndLatch(Notice.DeadEnd(GestureFailedHeading, "Calletec could not age-check your photographs, so training did not start. Open Settings, under Runtime and models. Verify models says which weights are on this machine, and Repair runtime reinstalls the training tools."));
        return true;
    }

    /// <returns>False when the record could not be made or saved.</returns>
    private bool RecordTheAttestation(
        TrainingAgeScreen screen,
        AgeScreenDecision decision,
        IReadOnlyList<(AttestedPhotograph Photograph, string OnDiskSha256)> owned)
    {
        // Without a store nothing can be saved, so this counts as a failure.
        var store = screen.Attestations;
        if (store is null)
        {
            return false;
        }

        // The upload consent's own account is left off the record; any other signed-in account is named.
        var account = string.Equals(SignedInAccount, UploadConsentAccount, StringComparison.Ordinal)
            ? null
            : SignedInAccount;
        // For may throw ArgumentException or return null; either way no record is made and the
        // method returns false.
        AgeAttestationRecord? record;
        try
        {
            record = AgeAttestationRecord.For(decision, account, _clock.GetUtcNow());
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (record is null)
        {
            return false;
        }

        // Photographs already on the record are not named twice.
        var named = new HashSet<string>(record.Photographs.Select(photograph => photograph.ContentSha256), StringComparer.Ordinal);
        // An owner's photograph joins only when its on-disk bytes are among this decision's
        // underage refusals. named.Add then skips photographs already on the record and any
        // repeats among the owners.
        var refusedNow = new HashSet<string>(
            decision.Refused
                .Where(outcome => outcome.Reason == AgeScreenReason.UnderTheRefusalLine)
                .Select(outcome => outcome.ContentSha256),
            StringComparer.Ordinal);
        // The owners' photographs whose bytes on disk were refused now are added after the record's own.
        var attestation = record with
        {
            Photographs =
            [
                .. record.Photographs,
                .. owned
                    .Where(own => refusedNow.Contains(own.OnDiskSha256) && named.Add(own.Photograph.ContentSha256))
                    .Select(own => own.Photograph),
            ],
        };
        // Only IO and access failures become false; other exceptions from Save propagate to the
        // caller.
        try
        {
            store.Save(attestation);
            return true;
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
