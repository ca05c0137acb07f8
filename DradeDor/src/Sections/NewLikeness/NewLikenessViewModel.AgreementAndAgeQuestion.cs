/*
 * Gates photograph intake behind two ticks: the upload agreement held by a CloudAgreementGate, and
 * the pictured person's consent. It also keeps the gate in step with a per-window record in the
 * agreement store. Every change of the gate's Agreed runs KeepTheAgreement, which writes or
 * forgets the record under the draft's LikenessId. Where the store reports a failure, it posts a
 * rollback through the dispatcher that reads the record back. Programmatic changes to the gate set
 * _restoringAgreement first so they are not written back, and _agreedWith keeps the last
 * acceptance seen. The age screen's outcomes become one question whose rows can remove a
 * photograph from the set, and the question is pruned after each removal.
 */
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.FirstRun;
using DradeDor.Licensing;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.CloudRegion;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Library;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Core.Cloud;
using Calletec.Core.Consent;
using Calletec.Core.Safeguards;
using Calletec.Worker.Safeguards;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transport;
using Calletec.Runtime.Resolution;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using TrainingPlace = Calletec.Core.Consent.PicturedTrainingPlace;

using DradeDor.Viewer;
using DradeDor.Wizard.Steps;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, INamesItsTab, IScreenWithSteps, IWindowRecordingHost, IDisposable
{
    /// <summary>The owners of the photographs the age screen refused, in the file's own words and in the set's order.</summary>
    private static (string Path, double? YoungestClearAgeYears, string ContentSha256)[] OwnersOfTheRefused(
        IReadOnlyList<AgeScreenOutcome> outcomes, DraftImage[] kept, HashSet<string> attested)
    {
        // Builds the owner list for photographs refused only because the face was too small and
        // not yet attested.
        var owners = new List<(string, double?, string)>();
        // Outcomes and kept images are paired by index, and the loop stops at the shorter list, so
        // an outcome with no matching kept image is ignored.
        for (var i = 0; i < outcomes.Count && i < kept.Length; i++)
        {
            var verdict = outcomes[i];

            // The path comes from the kept image's analysis, not from the verdict, and the two are
            // compared in the condition below.
            var path = kept[i].Analysis.Path;
            // An owner already asked about since this folder was chosen is asked once, not once per set.
            if (verdict.Verdict == AgeScreenVerdict.Refused
                && verdict.Reason == AgeScreenReason.NoClearFace
                && !attested.Contains(verdict.ContentSha256)
                && !string.Equals(path, verdict.Path, StringComparison.Ordinal))
            {
                // Each owner carries the screen's youngest clear age, which may be null, and the
                // screen's content hash, the key the attested set is checked against.
                owners.Add((path, verdict.YoungestClearAgeYears, verdict.ContentSha256));
            }
        }

        // Empty when nothing was refused for a too-small face or every such photograph has already
        // been attested.
        return owners.ToArray();
    }

    /// <summary>Reads the owners' files into the aggregates the signed statement certifies.</summary>
    private (AttestedPhotograph Photograph, string OnDiskSha256)[] TheOwnersPhotographs(
        (string Path, double? YoungestClearAgeYears, string ContentSha256)[] owners, CancellationToken cancellationToken)
    {
        // One entry per readable owner file; a file that cannot be read is dropped, so the result
        // can be shorter than the owner list.
        var photographs = new List<(AttestedPhotograph, string)>();
        foreach (var (path, age, sha256) in owners)
        {
            // Cancellation is checked before each file, so a cancel between reads throws
            // OperationCanceledException and the partial list is discarded.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The file's bytes are hashed afresh with SHA-256 and written as lowercase hex
                // into the certified photograph with the screen's age. The screen's own content
                // hash travels alongside as the pair's second item.
                photographs.Add((new AttestedPhotograph(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(ReadOwnersPhotograph(path))), age), sha256));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file that has just gone is not certified.
            }
        }

        return photographs.ToArray();
    }

    /// <summary>Puts the young reference photographs to one question: whose they are.</summary>
    private void AskTheAgeQuestion(DraftImage[] kept, AgeScreenDecision decision)
    {
        // One row per photograph the screen called Young, plus each Unknown one whose content hash
        // is not yet in the question's confirmed set.
        var rows = new List<TrainingAgeQuestionRow>();
        // Outcomes are indexed against kept, so kept must be in the same order and at least as
        // long as decision.Outcomes, or kept[i] throws.
        for (var i = 0; i < decision.Outcomes.Count; i++)
        {
            var verdict = decision.Outcomes[i];
            var refused = verdict.Verdict == AgeScreenVerdict.Refused;

            // A photograph whose age could not be told is asked about only until it has been confirmed.
            if (!refused && !(verdict.Verdict == AgeScreenVerdict.Confirm && !_ageQuestion.Confirmed.Contains(verdict.ContentSha256)))
            {
                continue;
            }

            var image = kept[i];
            // A missing tile leaves the row without a thumbnail rather than failing.
            _tilesByImage.TryGetValue(image, out var tile);
            // The row's action closes over this image, so choosing it later asks to remove exactly
            // that photograph even if the set has changed since.
            rows.Add(new TrainingAgeQuestionRow(verdict, PathLeaf.Of(image.Path), tile?.Thumbnail, () => AskToTakeOutOfTheSet(image)));
        }

        // All rows are handed over in one call; an empty list is passed through as well.
        _ageQuestion.Ask(rows);
    }

    /// <summary>The same confirmation step the card's bin uses.</summary>
    private void AskToTakeOutOfTheSet(DraftImage image)
    {
        // Removal is refused quietly whenever the walk does not allow it, so no notice is shown
        // then.
        if (!CanRemoveFromWalk)
        {
            return;
        }

        // Nothing is removed until the person picks "Remove it"; with no notice box the call does
        // nothing.
        _notice?.Show(Notice.Decision(
            "Remove this photograph from this set?",
            ConsentCopy.AgeRemoveBody(PathLeaf.Of(image.Path)),
            "Remove it",
            () => TakeOutOfTheSet(image),
            "Keep it"));
    }

    /// <summary>Takes the photograph out of the walk and brings the question into line with the set.</summary>
    private void TakeOutOfTheSet(DraftImage image)
    {
        // The check is made again at confirmation time because the walk or the set may have moved
        // while the notice was open.
        if (!CanRemoveFromWalk || !_draft.Images.Contains(image))
        {
            // Too late, and quietly: the question is rebuilt from the set as it now stands.
            KeepTheAgeQuestionToTheSet();
            return;
        }

        SweepAway([image], false);
        // Pruning after the sweep drops the removed photograph's row from the standing question.
        KeepTheAgeQuestionToTheSet();
    }

    /// <summary>After a sweep, keeps the question to the photographs still in the set.</summary>
    private void KeepTheAgeQuestionToTheSet()
    {
        // With no question standing there is nothing to prune.
        if (!_ageQuestion.Stands)
        {
            return;
        }

        // Rows are matched against each included image's screened path with PathComparer, so path
        // case counts only as far as that comparer says.
        var stillKept = new HashSet<string>(_draft.IncludedImages.Select(ScreenedPathOf), PathComparer);
        // Rows whose path is no longer among the included images are dropped.
        _ageQuestion.Prune(row => stillKept.Contains(row.Path));
    }

    internal void NoteAgreementRequired()
    {
        // The earlier failure is cleared so only the refusal shows beside the photograph buttons.
        ImportFailure = null;

        // The agreement is asked for first; once it stands, the consent is what is missing.
        ImportOutcome = UploadAgreement.CanContinue
            ? PicturedConsentAcceptanceRefusal
            : UploadAgreementAcceptanceRefusal;

        // Raised after both assignments, so the view reads the new outcome with the old failure
        // already gone.
        RaiseWhatArrived();
    }

    /// <summary>Refuses a photograph until the agreement and the consent are both given, and says so beside the photograph buttons.</summary>
    internal bool RefuseUnlessAgreed()
    {
        // Both ticks are required; either one missing means refusal.
        if (UploadAgreement.CanContinue && PicturedConsentGiven)
        {
            return false;
        }

        LeaveTheFirstStepForThePhotographs();
        NoteAgreementRequired();
        // True tells the caller not to take the photograph.
        return true;
    }

    /// <summary>Raised whenever the agreement or the consent box moves.</summary>
    private void RaisePhotographActions()
    {
        // CanAcceptPhotographs, the hint and both tips depend on the two ticks, so they are raised
        // together with the three commands' CanExecute.
        OnPropertyChanged(nameof(CanAcceptPhotographs));
        OnPropertyChanged(nameof(PhotographActionsHint));
        OnPropertyChanged(nameof(AddPhotographsTip));
        OnPropertyChanged(nameof(ChooseFolderTip));
        AddPhotographsCommand.NotifyCanExecuteChanged();
        ChooseFolderCommand.NotifyCanExecuteChanged();
        RecordAWindowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// With no training setup choice, the wording falls back to Cloud.
    /// </summary>
    private CalletecTrainingSetupMode TrainingSetupMode => _trainingSetupChoice?.Mode ?? CalletecTrainingSetupMode.CloudOnly;

    /// <summary>Follows this draft's Train-step choice so the agreement wording keeps up with it.</summary>
    private void WatchTrainingSetup(IComputeIntentStore? intent)
    {
        if (intent is not null)
        {
            // StopWatchingTrainingSetup unsubscribes from _computeIntent, so the store passed here
            // must be that same instance for the handler to be removed.
            intent.Changed += OnTrainingSetupChanged;
        }
    }

    private void OnTrainingSetupChanged(object? sender, EventArgs e) => RefreshConsentWording();

    /// <summary>Chooses the exact wording for hardware training or one of the explicit Cloud services.</summary>
    private void RefreshConsentWording()
    {
        // Returns while the gate has not been built yet, so a setup change arriving before
        // AttachUploadAgreement is ignored.
        if (UploadAgreement is null)
        {
            return;
        }

        var setup = TrainingSetupMode;
        // The remote GPU choice forces Cloud wording only when the setup's own wording is not
        // already cloud wording. For example, a non-cloud setup with SeriousGpu chosen gets the
        // Cloud text.
        var remoteService = _executionChoice is not null && WhereTrainingRuns == RemoteExecutionChoice.OnARentedGpu && !ConsentCopy.UsesCloudWording(setup);
        var taskMode = remoteService ? CalletecTrainingSetupMode.CloudOnly : setup;
        // The tick is read before the wording changes so that a tick lost to the new wording can
        // be detected afterwards.
        var wasAgreed = UploadAgreement.Agreed;
        // ApplyWording may move Agreed; the flag keeps KeepTheAgreement from writing or forgetting
        // the record while it does.
        _restoringAgreement = true;
        try
        {
            UploadAgreement.ApplyWording(ConsentCopy.AgreementWordingFor(taskMode), ConsentCopy.AgreementVersionFor(taskMode));
        }
        finally
        {
            _restoringAgreement = false;
        }
        // A stored acceptance for this window is put back if the new wording left the box
        // unticked.
        RestoreTheAgreement();
        // If the box was ticked and neither the new wording nor the stored record kept it ticked,
        // the run's earlier yes is withdrawn.
        if (wasAgreed && !UploadAgreement.Agreed)
        {
            _runAsked.Withdraw();
        }
        // The consent fold's wording about where training runs is raised on every wording change.
        PicturedConsent.RaiseTrainingPlaceWording();
    }

    /// <summary>Whether the standing agreement still covers where training runs.</summary>
    private bool AgreementCovers(TrainingPlace place) =>
        place != TrainingPlace.Cloud
        || UploadAgreement.Acceptance is not { } acceptance
        || ConsentCopy.AgreementCovers(acceptance.WordingVersion, "2026-11-10");

    /// <summary>Stops following the Train-step choice.</summary>
    private void StopWatchingTrainingSetup()
    {
        if (_computeIntent is not null)
        {
            _computeIntent.Changed -= OnTrainingSetupChanged;
        }
    }

    /// <summary>
    /// Wires the upload agreement: builds the gate and answers every change of it at once, so the
    /// photograph buttons, Next and the steps follow the tick.
    /// </summary>
    private void AttachUploadAgreement(TimeProvider clock, IUploadAgreementStore? agreements, CalletecTrainingSetupMode setup)
    {
        _agreements = agreements;
        // The gate starts with the wording and version for the setup given here; later setup
        // changes reach it through RefreshConsentWording.
        UploadAgreement = new CloudAgreementGate(UploadConsentAccount, clock, ConsentCopy.AgreementWordingFor(setup), ConsentCopy.AgreementVersionFor(setup), ConsentCopy.AgreementCovers);
        // The handler runs for every property of the gate, but only a change of Agreed touches the
        // store. Every change refreshes the photograph buttons, Next, the steps and the start
        // state.
        UploadAgreement.PropertyChanged += (_, e) =>
        {
            if (string.Equals(e.PropertyName, nameof(CloudAgreementGate.Agreed), StringComparison.Ordinal))
            {
                if (UploadAgreement.Acceptance is { } acceptance)
                {
                    // _agreedWith is set on each tick and never cleared on untick, so a failed
                    // withdrawal can fall back to it.
                    _agreedWith = acceptance;
                }

                KeepTheAgreement();
            }

            RaisePhotographActions();
            NextCommand.NotifyCanExecuteChanged();
            RaiseChooseReason();
            GoToStepCommand.NotifyCanExecuteChanged();
            RaiseCanStart();
        };
    }

    /// <summary>The agreement this window's training is allowed under, or null when the agreement is standing off.</summary>
    private TrainingAgreement? AgreementForTheRun()
    {
        // With no acceptance on the gate, the run has no agreement.
        if (UploadAgreement.Acceptance is not { } acceptance)
        {
            return null;
        }

        return new TrainingAgreement(acceptance.WordingVersion, acceptance.AcceptedAt, SignedInAccount);
    }

    /// <summary>The signed-in acceptance the run's Cloud Train step is allowed under, or null.</summary>
    private CalletecCloudUploadAcceptance? CloudAcceptanceForTheRun()
    {
        if (UploadAgreement.Acceptance is not { } acceptance)
        {
            return null;
        }

        // Carries the same three values as AgreementForTheRun, in the order the Cloud upload
        // acceptance takes them.
        return new CalletecCloudUploadAcceptance(SignedInAccount, acceptance.WordingVersion, acceptance.AcceptedAt);
    }

    /// <summary>Writes the tick to the store, or clears its record when unticked, and backs the box out where the write failed.</summary>
    private void KeepTheAgreement()
    {
        // Changes made while restoring are not written back to the store.
        if (_restoringAgreement)
        {
            return;
        }

        // The requested state is captured now because the rollback compares the gate against it
        // later.
        var askedToAgree = UploadAgreement.Agreed;

        bool recorded;
        if (UploadAgreement.Acceptance is { } acceptance)
        {
            // The agreement is on this window's training, so it keys the window now.
            _draft.LikenessId ??= Guid.NewGuid().ToString("N")[..12];
            // With no store configured, the write counts as done.
            recorded = _agreements?.Record(_draft.LikenessId, acceptance) ?? true;
        }
        else
        {
            // Unticking withdraws the run's yes before the record is cleared.
            _runAsked.Withdraw();

            var mine = _draft.LikenessId;
            // A window that never got an id has no record to forget, so that case counts as done.
            recorded = mine is null || (_agreements?.Forget(mine) ?? true);
        }

        // A successful write, or any outcome while a new likeness is starting, clears the
        // not-saved line.
        if (recorded || _startingANewLikeness)
        {
            // A new likeness starts from a fresh agreement, so a failed clearing of the old one is not reported.
            ShowUploadAgreementNotSaved(null);
            return;
        }

        // The write failed, so the box is put back to what the store holds and says the change did not happen.
        var askedFor = _draft.LikenessId;
        // The rollback is posted through the dispatcher, so it runs after this handler returns.
        // askedToAgree and askedFor let it tell whether the box or the id moved in between.
        _dispatcher.Post(() => PutTheAgreementBackToTheRecord(askedToAgree, askedFor));
    }

    private void PutTheAgreementBackToTheRecord(bool askedToAgree, string? likenessId)
    {
        // Something else may have moved it since, so it is put back only where it still holds.
        if (UploadAgreement.Agreed != askedToAgree || !string.Equals(_draft.LikenessId, likenessId, StringComparison.Ordinal))
        {
            return;
        }

        // A withdrawal that did not go through falls back to the acceptance that was on screen.
        var record = likenessId is null ? null : _agreements?.Find(likenessId);
        // After a failed tick only the record counts, so with no record the box ends unticked.
        // After a failed untick the record, or else the acceptance last on screen, is used, so the
        // box ends ticked again.
        var acceptance = askedToAgree ? record : record ?? _agreedWith;

        // Through the gate's own term — the setter would write the record back.
        _restoringAgreement = true;
        try
        {
            // The box is unticked first so that Restore starts from an empty gate.
            UploadAgreement.Agreed = false;
            if (acceptance is not null)
            {
                UploadAgreement.Restore(acceptance);
            }
        }
        finally
        {
            _restoringAgreement = false;
        }

        // The line is cleared when the box ended where it was asked to. Otherwise it names the
        // change that did not stick: still ticked means the withdrawal failed, and unticked means
        // the recording failed.
        ShowUploadAgreementNotSaved(UploadAgreement.Agreed == askedToAgree
            ? null
            : UploadAgreement.Agreed
                ? UploadAgreementNotWithdrawnLine
                : UploadAgreementNotRecordedLine);
    }

    private void ShowUploadAgreementNotSaved(string? sentence)
    {
        // Setting the same sentence again raises nothing.
        if (string.Equals(UploadAgreementNotSaved, sentence, StringComparison.Ordinal))
        {
            return;
        }

        UploadAgreementNotSaved = sentence;
        OnPropertyChanged(nameof(UploadAgreementNotSaved));
        RaiseConsentFold();
    }

    /// <summary>Lights the consent line the instant the person ticks.</summary>
    private void WatchTheConsentFold() =>
        PicturedConsent.PropertyChanged += (_, e) =>
        {
            // A consent tick changes the photograph buttons as well as the fold.
            if (string.Equals(e.PropertyName, nameof(PicturedConsentFlow.Consents), StringComparison.Ordinal))
            {
                RaisePhotographActions();
            }

            // The not-recorded line and the recorded time refresh only the fold.
            if (e.PropertyName is nameof(PicturedConsentFlow.Consents) or nameof(PicturedConsentFlow.ShowsNotRecordedLine) or nameof(PicturedConsentFlow.RecordedAt))
            {
                RaiseConsentFold();
            }
        };

    /// <summary>Puts the value read from the store back in. Whether the record is wanted at all is the caller's call.</summary>
    private void RestoreTheAgreement()
    {
        // Nothing is restored when the box is already ticked, the window has no id yet, or the
        // store holds no record for it.
        if (UploadAgreement.Agreed || _draft.LikenessId is not { } mine || _agreements?.Find(mine) is not { } acceptance)
        {
            return;
        }

        _restoringAgreement = true;
        try
        {
            // The not-saved line is cleared only when Restore reports that it took the acceptance.
            if (UploadAgreement.Restore(acceptance))
            {
                ShowUploadAgreementNotSaved(null);
            }
        }
        finally
        {
            _restoringAgreement = false;
        }
    }

    /// <summary>
    /// The restore is posted through the dispatcher rather than run inside the event.
    /// </summary>
    private void OnLikenessIdChanged(object? sender, EventArgs e) =>
        _dispatcher.Post(RestoreTheAgreement);

    /// <summary>Wipes everything that described the likeness being left, for the step that starts the next one.</summary>
    private void BeginANewLikeness()
    {
        _renamingId = null;

        // Unticked while a new likeness is being started, so a failed clearing of the old record is not reported.
        _startingANewLikeness = true;
        try
        {
            // Unticking here runs KeepTheAgreement, which forgets the old record; the flag keeps a
            // failed forget from being reported or rolled back.
            UploadAgreement.Agreed = false;
        }
        finally
        {
            _startingANewLikeness = false;
        }

        // The old id is read before it is cleared so the consent fold can be told which window it
        // is leaving.
        var leaving = _draft.LikenessId;

        // Cleared only after the untick, so the forget above used the old id.
        _draft.LikenessId = null;
        // Clearing _agreedWith keeps a later rollback from bringing back the previous likeness's
        // acceptance.
        _agreedWith = null;
        ShowUploadAgreementNotSaved(null);

        // The consent fold is the same per-window record and resets with it.
        PicturedConsent.BeginAgain(leaving);

        // The answer was about this set's photographs, so the next set is asked afresh.
        _ageQuestion.Clear();
    }

    // The place the run will occupy: the remote choice is the cloud, every other value is this machine.
    private void RaiseAgeWarningPlace() => AgeWarning.Place = WhereTrainingRuns == RemoteExecutionChoice.OnARentedGpu
        ? TrainingPlace.Cloud
        : TrainingPlace.ThisComputer;

    /// <summary>
    /// Forwards the shared services to the other constructor, with the platform's case folding for
    /// photograph reading, then attaches the rest. Every service after the dispatcher is optional
    /// and may be null.
    /// </summary>
    public NewLikenessViewModel(IWizardProjectDraft draft, IProjectImportService import, FolderPreviewViewModel preview, IThumbnailLoader thumbnails, IUiDispatcher dispatcher, IImageViewer? viewer = null, IDatasetPreparer? preparer = null, IEntitlementWatch? entitlements = null, IDatasetFixService? fixer = null, ICropCopyService? cropper = null, IRunAsked? runAsked = null, IPhotographIntake? intake = null, IPhotographClipboard? clipboard = null, IPhotographFetch? fetch = null, ILikenessIdentityStore? identities = null, IPhotographPicker? picker = null, IDroppedFilePromise? promise = null, INoticeBox? notice = null, TimeProvider? clock = null, ISettingsStore? settings = null, IRemoteExecutionChoiceStore? executionChoice = null, IProviderKeyStore? providerKeys = null, ICloudGpuProviderChoiceStore? providerChoice = null, bool? machineCanHostCuda = null, IRunState? runInFlight = null, IGpuCatalogueFeed? gpuCatalogue = null, IRentedGpuChoiceStore? rentedGpu = null, IDataCenterCatalogueFeed? dataCentres = null, RentedCardPlacementReading? placement = null, IS3ApiPresence? s3Hosts = null, IRunPlaceChoiceStore? places = null, IComputeIntentStore? computeIntent = null, ILikenessLibrary? likenessLibrary = null, Func<string, bool>? sourcePresenceScope = null, RunPodCredit? credit = null, IUploadAgreementStore? agreements = null, ICloudAgeScreen? cloudAgeScreen = null, TrainingAgeScreen? ageScreen = null, IModelPresence? stagedModels = null, Func<IRuntimeResolver>? runtimeResolver = null, IDataRootStore? dataRoot = null, ICalletecCloudOptInStore? calletecOptIn = null, ICalletecCloudTierSelectionStore? calletecTierSelection = null, ICalletecCloudTrainLaneStore? calletecTrainLane = null, ICalletecCloudTrainLaneQuoter? calletecTrainQuote = null, ICalletecCloudJobReader? calletecJobReader = null, IPicturedConsentStore? picturedConsent = null, ITechnicalRecord? technicalRecord = null, ICalletecTrainingSetupChoice? trainingSetupChoice = null, Func<ISettingsMaintenance>? photographTools = null, ICalletecCloudSession? calletecCloudSession = null, ICalletecCloudJobEstimator? calletecEstimator = null, IProjectDocumentStore? documents = null, IPhotographReader? photographReader = null, ILikenessRegistry? registry = null, IVoiceOnlyLikenessStart? voiceOnly = null, IRetirementService? retirement = null)
        : this(draft, import, preview, thumbnails, dispatcher, BackendPhotographReader.PlatformFoldsCase, viewer, preparer, entitlements, fixer, cropper, runAsked, intake, clipboard, fetch, identities, picker, promise, notice, clock, settings, executionChoice, providerKeys, providerChoice, machineCanHostCuda, runInFlight, gpuCatalogue, rentedGpu, dataCentres, placement, s3Hosts, places, computeIntent, likenessLibrary, sourcePresenceScope, agreements, stagedModels, runtimeResolver, picturedConsent, trainingSetupChoice)
    {
        AttachCredit(credit);
        AttachCloudAgeScreen(cloudAgeScreen);
        AttachAgeScreen(ageScreen);
        AttachDataRoot(dataRoot);
        AttachPhotographReader(photographReader);
        AttachTrainLane(calletecOptIn, calletecTierSelection, calletecTrainLane, calletecTrainQuote, calletecJobReader);
        _technicalRecord = technicalRecord;
        _photographTools = photographTools;
        _calletecCloudSession = calletecCloudSession;
        _calletecEstimator = calletecEstimator;
        _projectDocuments = documents;
        AttachFirstStep(registry, voiceOnly);
        _retirement = retirement;

        // Where the window opens on the Train step, its quote is fetched at once.
        if (IsTrainStep)
        {
            // The quote fetch is started and not awaited, so the constructor returns before the
            // quote arrives.
            RefreshTrainLaneQuoteAsync();
        }
    }
}
