/*
 * Holds the new-likeness window's state and start-up wiring, and its lifecycle, name and delete
 * flows. The constructor checks the five required services and puts inert fallbacks in place of
 * missing optional ones. It then subscribes to the draft, preview, run-state and notice events and
 * posts a first Sync through the dispatcher. Draft changes are merged into one pending Sync, and
 * scalar changes post property notifications. Dispose undoes those subscriptions once. Deleting
 * starts in AskToDeleteThisLikeness, whose Delete choice calls DeleteThisLikeness, which checks
 * the conditions again because they can change while the notice is open.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.FirstRun;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Platform;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.CloudRegion;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Library;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using DradeDor.Wizard.Steps;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Cloud;
using Calletec.Core.Safeguards;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Consent;
using Calletec.Runtime.Resolution;

using TrainingPlace = Calletec.Core.Consent.PicturedTrainingPlace;

using DradeDor.Viewer;
using DradeDor.Wizard.Steps;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The window a new likeness is made in: photographs are chosen, reviewed, and trained from.
/// </summary>
public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, WindowRecording.IWindowRecordingHost
{
    /// <summary>
    /// Computed once from the default targets when the window is built, so later changes to
    /// _targets do not alter this text.
    /// </summary>
    public string InvitationNeeds { get; } = NewLikenessInvitation.Needs(ReadinessTargets.Default);

    public string InvitationFormatBadge { get; } = NewLikenessInvitation.FormatBadge(1024);

    /// <summary>
    /// Starts on this computer with no second argument; the consent flow reads the place through
    /// AgeWarning whenever it needs it.
    /// </summary>
    private readonly TrainingAgeWarningViewModel _ageWarning = new TrainingAgeWarningViewModel(TrainingPlace.ThisComputer, null);

    /// <summary>
    /// Placeholder gate; the private setter means only this class can put another gate in its
    /// place.
    /// </summary>
    public CloudAgreementGate UploadAgreement { get; private set; } = new CloudAgreementGate("local", null, null, null, null);

    private readonly TrainingAgeQuestionViewModel _ageQuestion = new TrainingAgeQuestionViewModel();

    /// <summary>
    /// Keyed ordinally, unlike the path-keyed sets built with PathComparer, so two keys that differ
    /// only in case stay separate even on a case-folding disk.
    /// </summary>
    private readonly Dictionary<string, AgeScreenOutcome> _agesJudged = new Dictionary<string, AgeScreenOutcome>(StringComparer.Ordinal);

    /// <summary>
    /// Settable inside the assembly so another reader can be swapped in; the default
    /// File.ReadAllBytes throws when the file is missing or unreadable.
    /// </summary>
    internal Func<string, byte[]> ReadOwnersPhotograph { get; set; } = File.ReadAllBytes;

    /// <summary>
    /// Not readonly, so the whole map can be replaced rather than only edited.
    /// </summary>
    private Dictionary<string, string> _handedOut = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Starts already completed, so awaiting it before any age check has begun returns at once.
    /// </summary>
    internal Task AgeCheck { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Opening value only; the constructor replaces it with the nearest allowed size to the stored
    /// setting or to DefaultTileSize.
    /// </summary>
    private int _tileSize = DefaultTileSize;

    private readonly HashSet<DraftImage> _live = new HashSet<DraftImage>();
    private readonly List<NewLikenessTileViewModel> _shown = new List<NewLikenessTileViewModel>();
    /// <summary>
    /// Lets the tile for a given draft image be found without searching the shown list.
    /// </summary>
    private readonly Dictionary<DraftImage, NewLikenessTileViewModel> _tilesByImage = new Dictionary<DraftImage, NewLikenessTileViewModel>();
    private readonly HashSet<DraftImage> _marked = new HashSet<DraftImage>();
    /// <summary>
    /// Not readonly, so the pending decode order can be replaced as a whole.
    /// </summary>
    private Queue<NewLikenessTileViewModel> _decodeQueue = new Queue<NewLikenessTileViewModel>();
    private readonly Dictionary<NewLikenessTileViewModel, int> _decodingAt = new Dictionary<NewLikenessTileViewModel, int>();
    private readonly Dictionary<NewLikenessTileViewModel, (IImage, int)> _heldPictures = new Dictionary<NewLikenessTileViewModel, (IImage, int)>();

    /// <summary>
    /// These four bounds start at -1, below any list index, until a range has been recorded.
    /// </summary>
    private int _realizedFirst = -1;
    private int _realizedLast = -1;
    private int _gatheredFirst = -1;
    private int _gatheredLast = -1;

    /// <summary>
    /// The no-filter choices; the constructor makes them the selected shot and facing options.
    /// </summary>
    private readonly NewLikenessFilterOption _everyShot = new NewLikenessFilterOption("All");
    private readonly NewLikenessFilterOption _everyFacing = new NewLikenessFilterOption("Any");

    /// <summary>
    /// Matches the first entry of Orderings, so the window opens sorted best first.
    /// </summary>
    private string _selectedOrdering = "Best first";

    /// <summary>
    /// Settable inside the assembly so the wait can be shortened; sixty seconds by default.
    /// </summary>
    internal TimeSpan ArrivalWait { get; set; } = TimeSpan.FromSeconds(60);

    public ObservableCollection<NewLikenessFilterOption> ShotFilters { get; } = new ObservableCollection<NewLikenessFilterOption>();

    public ObservableCollection<NewLikenessFilterOption> FacingFilters { get; } = new ObservableCollection<NewLikenessFilterOption>();

    public ObservableCollection<NewLikenessFilterOption> CheckFilters { get; } = new ObservableCollection<NewLikenessFilterOption>();

    /// <summary>
    /// Fixed catalogue of checks, each pairing a shown label with a check key; CheckFilters is the
    /// separate observable list the view binds to.
    /// </summary>
    private readonly IReadOnlyList<NewLikenessFilterOption> _checkCatalogue =
    [
        NewLikenessFilterOption.ForCheck("Size", "resolution"),
        NewLikenessFilterOption.ForCheck("Face", "faceSize"),
        NewLikenessFilterOption.ForCheck("Sharpness", "sharpness"),
        NewLikenessFilterOption.ForCheck("One face", "singleFace"),
        NewLikenessFilterOption.ForCheck("Format", "format"),
        NewLikenessFilterOption.ForCheck("Shape", "aspect"),
        NewLikenessFilterOption.ForCheck("Text on it", "textOverlay"),
    ];

    /// <summary>
    /// The no-filter choice for checks.
    /// </summary>
    private readonly NewLikenessFilterOption _everyCheck = new NewLikenessFilterOption("Every check");

    public IReadOnlyList<string> Orderings { get; } = ["Best first", "Needs work", "File name"];

    public ObservableCollection<NewLikenessTileViewModel> Tiles { get; } = new ObservableCollection<NewLikenessTileViewModel>();

    public ObservableCollection<NewLikenessTileViewModel> Gathered { get; } = new ObservableCollection<NewLikenessTileViewModel>();

    /// <summary>
    /// Gap between cloud status polls, five seconds unless changed inside the assembly.
    /// </summary>
    internal TimeSpan CalletecCloudPollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Completed until a cloud run is being watched, so awaiting it early returns at once.
    /// </summary>
    internal Task CloudTrain { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Begins on the shared pending instance; Dispose withdraws the voice offer.
    /// </summary>
    private IVoiceOnlyLikenessStart _voiceOnly = PendingVoiceOnlyLikenessStart.Instance;

    public IReadOnlyList<string> ComingSoonParts { get; } = ["Video", "Talking likeness", "Sound"];

    internal Task CopiesReleased { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// No rented cards and an empty pin until a catalogue is read.
    /// </summary>
    private IReadOnlyList<RentedCardOption> _rentedCards = NoRentedCards;
    private IReadOnlyList<string> _rentedCardsPin = Array.Empty<string>();

    /// <summary>
    /// All comes first, so the list opens on the pill that hides nothing.
    /// </summary>
    public IReadOnlyList<NewLikenessResultPill> ResultPills { get; } =
    [
        new NewLikenessResultPill(NewLikenessResult.All, "All"),
        new NewLikenessResultPill(NewLikenessResult.WillTrain, "Will train"),
        new NewLikenessResultPill(NewLikenessResult.SetAside, "Set aside"),
        new NewLikenessResultPill(NewLikenessResult.WillNotTrain, "Will not train"),
    ];

    private ReadinessTargets _targets = ReadinessTargets.Default;

    /// <summary>
    /// Only three framings can form a set, while the shot filter also offers Unclear.
    /// </summary>
    public IReadOnlyList<NewLikenessSetKind> SetKinds { get; } =
    [
        new NewLikenessSetKind(Framing.Closeup, "Close-up", "Close-ups", "The face fills much of the frame. The likeness lives there."),
        new NewLikenessSetKind(Framing.Medium, "Medium", "Medium", "Head and shoulders, down to the waist."),
        new NewLikenessSetKind(Framing.Full, "Full body", "Full body", "The whole person, head to feet."),
    ];

    public string SetAddedLine { get; private set; } = string.Empty;

    public string SetStatusLine { get; private set; } = string.Empty;

    public string SetCountSpoken { get; private set; } = string.Empty;

    public IReadOnlyList<SetCardLine> SetCountCard { get; private set; } = Array.Empty<SetCardLine>();

    public string SetCountSpokenTip { get; private set; } = string.Empty;

    /// <summary>
    /// Opening value only; the constructor replaces it with OpeningStep().
    /// </summary>
    private NewLikenessStep _chosenStep = NewLikenessStep.Choose;

    /// <summary>
    /// Each item carries its position out of three, so adding a step means changing every total.
    /// </summary>
    public IReadOnlyList<NewLikenessStepItem> Steps { get; } =
    [
        new NewLikenessStepItem(NewLikenessStep.Choose, "Choose", 1, 3),
        new NewLikenessStepItem(NewLikenessStep.Review, "Review", 2, 3),
        new NewLikenessStepItem(NewLikenessStep.Train, "Train", 3, 3),
    ];

    public IReadOnlyList<NewLikenessTileViewModel> TrainSummaryTiles { get; private set; } = Array.Empty<NewLikenessTileViewModel>();

    /// <summary>
    /// Composed from zero before any summary tiles exist.
    /// </summary>
    public string TrainSummaryHeadline { get; private set; } = ComposeTrainSummaryHeadline(0);

    public string TrainSummaryComposition { get; private set; } = string.Empty;

    public IReadOnlyList<SubjectClass> SubjectClassOptions { get; } = [SubjectClass.Woman, SubjectClass.Man];

    /// <summary>
    /// Both hooks below can be replaced inside the assembly so sound and window capture can be
    /// swapped out.
    /// </summary>
    internal IVideoSound VideoSound { get; set; } = VideoSoundTrack.Instance;

    internal Func<IWindowCapture> WindowCaptureFactoryFor { get; set; } = WindowCaptureFactory.Create;

    /// <summary>
    /// Builds the window for one draft. The draft, the importer, the folder preview, the
    /// thumbnail decoder and the dispatcher are required; every other service falls back to an
    /// inert one or stays absent when not given.
    /// </summary>
    internal NewLikenessViewModel(IWizardProjectDraft draft, IProjectImportService import,
        FolderPreviewViewModel preview, IThumbnailLoader thumbnails, IUiDispatcher dispatcher,
        bool foldCase,
        IImageViewer? viewer = null, IDatasetPreparer? preparer = null, IEntitlementWatch? entitlements = null,
        IDatasetFixService? fixer = null, ICropCopyService? cropper = null, IRunAsked? runAsked = null,
        IPhotographIntake? intake = null, IPhotographClipboard? clipboard = null, IPhotographFetch? fetch = null,
        ILikenessIdentityStore? identities = null, IPhotographPicker? picker = null, IDroppedFilePromise? promise = null,
        INoticeBox? notice = null, TimeProvider? clock = null,
        ISettingsStore? settings = null,
        IRemoteExecutionChoiceStore? executionChoice = null, IProviderKeyStore? providerKeys = null,
        ICloudGpuProviderChoiceStore? providerChoice = null, bool? machineCanHostCuda = null,
        IRunState? runInFlight = null,
        IGpuCatalogueFeed? gpuCatalogue = null, IRentedGpuChoiceStore? rentedGpu = null,
        IDataCenterCatalogueFeed? dataCentres = null, RentedCardPlacementReading? placement = null,
        IS3ApiPresence? s3Hosts = null, IRunPlaceChoiceStore? places = null, IComputeIntentStore? computeIntent = null,
        ILikenessLibrary? likenessLibrary = null, Func<string, bool>? sourcePresenceScope = null,
        IUploadAgreementStore? agreements = null, IModelPresence? stagedModels = null,
        Func<IRuntimeResolver>? runtimeResolver = null,
        IPicturedConsentStore? picturedConsent = null, ICalletecTrainingSetupChoice? trainingSetupChoice = null)
    {
        // Only these five services are required; each throws ArgumentNullException when missing.
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(import);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(thumbnails);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _draft = draft;
        _import = import;
        _thumbnails = thumbnails;
        _dispatcher = dispatcher;
        // Must be set before the sets and maps below are built, because PathComparer reads
        // FoldsCase.
        FoldsCase = foldCase;
        _unprepared = new HashSet<string>(PathComparer);
        _reasons = new Dictionary<string, SelectionDetail>(PathComparer);
        _lookalikes = new Dictionary<string, int>(PathComparer);
        _favouritesSpokenFor = new HashSet<string>(PathComparer);
        _viewer = viewer;
        _preparer = preparer;
        _entitlements = entitlements;
        // Missing optional services become inert shared instances, so later calls need no null
        // checks on these fields.
        _fixer = fixer ?? InertDatasetFixService.Instance;
        _cropper = cropper ?? InertCropCopyService.Instance;
        _intake = intake ?? InertPhotographIntake.Instance;
        _clipboard = clipboard ?? InertPhotographClipboard.Instance;
        _fetch = fetch ?? InertPhotographFetch.Instance;
        _picker = picker ?? InertPhotographPicker.Instance;
        DroppedFilePromise = promise ?? InertDroppedFilePromise.Instance;
        _identities = identities;
        // With no clock given, the system clock is used.
        _clock = clock ?? TimeProvider.System;
        _trainingSetupChoice = trainingSetupChoice;
        // Runs after the clock and the training setup choice are stored, since both feed what it
        // is handed.
        AttachUploadAgreement(_clock, agreements, TrainingSetupMode);
        WatchAgeWarning();
        _consentStore = picturedConsent;
        // The place, trigger and mode are passed as lambdas, so the flow reads their current
        // values each time; RaiseCanStart lets it refresh the start state.
        PicturedConsent = new PicturedConsentFlow(picturedConsent, _draft, _clock,
            () => AgeWarning.Place, () => _draft.Trigger, RaiseCanStart, () => TrainingSetupMode, _dispatcher);
        WatchTheConsentFold();
        // With no scope given, IsInSourcePresenceScope decides which paths are checked.
        _sourcePresenceScope = sourcePresenceScope ?? IsInSourcePresenceScope;
        _settings = settings;
        _executionChoice = executionChoice;
        _computeIntent = computeIntent;
        WatchTrainingSetup(_computeIntent);
        _stagedModels = stagedModels;
        _runtimeResolver = runtimeResolver;
        _likenessLibrary = likenessLibrary;
        _providerKeys = providerKeys;
        _providerChoice = providerChoice;
        // When the caller does not say, the local platform probe decides whether this machine can
        // host CUDA.
        _machineCanHostCuda = machineCanHostCuda ?? LocalGpuPlatform.CanHostCuda;
        // Each command pairs its action with a can-execute test that the view re-reads when
        // notified.
        _openCloudGpuCommand = new RelayCommand(OpenCloudGpu, CanOpenCloudGpu);
        _openSettingsCommand = new RelayCommand(OpenSettings, CanOpenSettings);
        _gpuCatalogue = gpuCatalogue;
        _dataCentres = dataCentres;
        // A data centre feed without the S3 probe or the place choice fails at once with an
        // ArgumentException naming the missing one; giving neither the feed nor these, or only
        // these, is accepted.
        if (dataCentres is not null && s3Hosts is null)
        {
            throw new ArgumentException(
                "A data centre feed needs the S3 host probe beside it; the store rule is resolved from both.",
                nameof(s3Hosts));
        }
        if (dataCentres is not null && places is null)
        {
            throw new ArgumentException(
                "A data centre feed needs the place choice beside it; the place rule is resolved from both.",
                nameof(places));
        }
        _s3Hosts = s3Hosts;
        _places = places;
        _rentedGpu = rentedGpu;
        _placement = placement;
        _runState = runInFlight;
        // Subscribed only when a run state is given; Dispose unsubscribes in the same way.
        if (_runState is not null)
        {
            _runState.Changed += OnRunInFlightChanged;
        }

        OpenTheSwitchOnItsDefault();
        // The stored tile size is snapped to the nearest allowed size, falling back to
        // DefaultTileSize with no settings.
        _tileSize = NearestTileSize(settings?.GalleryTileSize ?? DefaultTileSize);
        _notice = notice;
        if (_notice is not null)
        {
            _notice.Changed += OnNoticeChanged;
        }
        // With no shared instance given, the window keeps its own RunAsked.
        _runAsked = runAsked ?? new RunAsked();
        Preview = preview;
        Preview.PropertyChanged += OnPreviewChanged;

        // Two presets; neither has text for its last field.
        Qualities = new[]
        {
            new PresetCardViewModel(TrainingPreset.Fast,
                "Faster",
                "A shorter run, so the likeness arrives sooner.",
                string.Empty),
            new PresetCardViewModel(TrainingPreset.HighFidelity,
                "Higher quality",
                "A longer run, for a closer likeness.",
                string.Empty),
        };

        // Unlike SetKinds, this list includes Unclear so photographs whose framing is unclear can
        // be filtered.
        _shotCatalogue = new[]
        {
            new NewLikenessFilterOption("Close-up", Framing.Closeup),
            new NewLikenessFilterOption("Medium", Framing.Medium),
            new NewLikenessFilterOption("Full body", Framing.Full),
            new NewLikenessFilterOption("Unclear", Framing.Unknown),
        };

        _facingCatalogue = new[]
        {
            new NewLikenessFilterOption("Front", "front"),
            new NewLikenessFilterOption("Left", "left"),
            new NewLikenessFilterOption("Right", "right"),
            new NewLikenessFilterOption("Up", "up"),
            new NewLikenessFilterOption("Down", "down"),
        };

        // Opens with no shot or facing filter applied.
        _selectedShot = _everyShot;
        _selectedFacing = _everyFacing;

        OpenANewLikenessOnFaster();
        // The tab is named from the draft's trigger at construction.
        _tabName = NameForTheTab(_draft.Trigger);
        // The plan is made from the free video memory the draft reports now.
        _plan = _draft.PlanTraining(_draft.FreeVramMb);

        _draft.Changed += OnDraftChanged;
        _draft.ScalarChanged += OnDraftScalarChanged;

        // Advice starts from the empty readiness and is filled in later.
        Advice = new ReadinessSummaryViewModel(EmptyReadiness);
        // Both start-up flags and the opening step come from the photographs the draft already
        // holds.
        _stepSawASet = HasPhotographs;
        _chosenStep = OpeningStep();
        _onFirstStep = OpensOnTheFirstStep();
        RaiseStep();
        RestoreTheAgreement();

        _draft.LikenessIdChanged += OnLikenessIdChanged;
        // Posted rather than called, so the first Sync runs on the dispatcher after construction;
        // this post does not set _syncPending.
        _dispatcher.Post(Sync);
    }

    /// <summary>Whether filename identity on the disk this window works in is case-insensitive.</summary>
    internal bool FoldsCase { get; }
    /// <summary>
    /// With folding on, "A.jpg" and "a.jpg" compare equal and share one key; without it they are
    /// two keys.
    /// </summary>
    private StringComparer PathComparer => FoldsCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private StringComparison PathComparison => FoldsCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Whether the person can choose a folder to add photographs from.</summary>
    private bool CanChooseFolder() => CanAcceptPhotographs;

    public void Dispose()
    {
        // Guard so a second Dispose does nothing.
        if (_disposed)
            return;
        StopWatchingTrainingSetup();
        DisposeWindowRecording();
        WithdrawVoiceOffer();
        _draft.Changed -= OnDraftChanged;
        _draft.ScalarChanged -= OnDraftScalarChanged;
        _draft.LikenessIdChanged -= OnLikenessIdChanged;
        Preview.PropertyChanged -= OnPreviewChanged;
        // The context tile's handler is detached, or the tile would keep raising into this
        // disposed window.
        if (TileContextTarget is { } clearedContextTile)
        {
            clearedContextTile.PropertyChanged -= OnTileContextTileChanged;
        }
        if (_runState is not null)
        {
            _runState.Changed -= OnRunInFlightChanged;
        }
        DetachFromLikenessesAndRecords();
        DetachFirstStep();
        // Pending recaption work is flushed before its timer is disposed and cleared.
        FlushRecaption();
        _recaptionTimer?.Dispose();
        _recaptionTimer = null;
        // Bumped so the value no longer matches the one any earlier source-presence pass recorded.
        _sourcePresenceGeneration++;
        EndThumbnailsWait();
        DisposeTrainLane();
        _disposed = true;
        StopImport();
    }

    /// <summary>
    /// Every draft change goes through PostSync, so bursts of changes are merged.
    /// </summary>
    private void OnDraftChanged(object? sender, EventArgs e) => PostSync();

    /// <summary>
    /// Post a Sync through the dispatcher unless one is already owed.
    /// </summary>
    private void PostSync()
    {
        // Three Changed events before the dispatcher runs give one posted Sync, because the flag
        // is set before the first post.
        if (_syncPending)
            return;
        _syncPending = true;
        _dispatcher.Post(RunPendingSync);
    }

    private void RunPendingSync()
    {
        // If the pending flag was cleared before this posted call ran, nothing is done.
        if (!_syncPending)
            return;
        Sync();
    }

    private void OnDraftScalarChanged(object? sender, EventArgs e)
    {
        // The handler only posts; the notifications run later on the dispatcher.
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(NameFieldLabel);
            // The tab is renamed only when the draft's trigger differs, ordinally, from what was
            // typed.
            if (!string.Equals(_draft.Trigger, _typedTrigger, StringComparison.Ordinal))
                RefreshTabName();
            RaiseNameAdvice();
            RaiseCanStart();
        });
    }

    /// <summary>
    /// Handed to the consent flow as its callback, so consent changes refresh the same start,
    /// refusal, name-note and consent-fold properties as draft changes.
    /// </summary>
    private void RaiseCanStart()
    {
        OnPropertyChanged(nameof(CanStart));
        StartCommand.NotifyCanExecuteChanged();
        RaiseFirstStep();
        AnswerTheRefusalIfNothingIsInTheWay();
        OnPropertyChanged(nameof(StartRefusal));
        OnPropertyChanged(nameof(StartFirstReason));
        OnPropertyChanged(nameof(ShowStartRefusal));
        OnPropertyChanged(nameof(StartAnywayReason));
        OnPropertyChanged(nameof(ShowsStartAnywayLine));
        OnPropertyChanged(nameof(NeedsPicturedConsent));
        GoToConsentCommand.NotifyCanExecuteChanged();
        RaiseConsentFold();
        OnPropertyChanged(nameof(ShowNameNote));
        OnPropertyChanged(nameof(ShowsNameNoteRoom));
        OnPropertyChanged(nameof(ShowNameAdvice));
        OnPropertyChanged(nameof(ShowPreparingLine));
        AnnounceCloudTrainStartedBar();
    }

    public event EventHandler? NameAsked;

    /// <summary>
    /// Take the window to the step where the name is set and tell the owner the name was asked for.
    /// Always answers true.
    /// </summary>
    internal bool AskForTheName()
    {
        // Remembers which identity is being renamed, for KeepTheAskedName; null when there is no
        // store or no current identity.
        _renamingId = _identities?.Current?.Id;
        // Without photographs the window goes to Choose instead of the name step.
        GoTo(HasPhotographs ? NewLikenessStep.Name : NewLikenessStep.Choose);
        NameAsked?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Offer to delete the likeness this window is showing. Answers false for a likeness this
    /// window is not showing, when there is no notice box, or when part of the likeness is already made.
    /// </summary>
    internal bool AskToDeleteThisLikeness(string likenessId, string name)
    {
        // False means nothing was shown; every other path shows a notice and answers true.
        if (!IsTheLikenessOnScreen(likenessId) || _notice is not { } notice || HasAPartMade(likenessId))
        {
            return false;
        }
        // Deleting is refused while photographs are still arriving.
        if (IsImporting)
        {
            notice.Show(Notice.Answer(
                "Before this likeness can be deleted",
                "Photographs are still arriving in this likeness. It can be deleted once they are in."));
            return true;
        }
        // A delete of run files already under way blocks a second one.
        if (_deletingRunFilesOf is not null)
        {
            notice.Show(Notice.Answer(
                "Before this likeness can be deleted",
                LikenessDeletionCopy.WhileDeleting(name)));
            return true;
        }
        // Run files count only when the likeness owns at least one folder under the projects root.
        var hasRunFiles = RunFoldersOf(likenessId).Count > 0;
        if (hasRunFiles && RunFilesWithheld(name) is { } withheld)
        {
            notice.Show(Notice.Answer("Before this likeness can be deleted", withheld));
            return true;
        }
        // Nothing is deleted here; the Delete choice calls DeleteThisLikeness later, and Keep it
        // does nothing.
        notice.Show(Notice.Decision(
            "Delete this likeness?",
            LikenessDeletionCopy.DraftBody(name, _draft.Images.Count, hasRunFiles),
            "Delete",
            () => DeleteThisLikeness(likenessId, name),
            "Keep it"));
        return true;
    }

    /// <summary>The run folders under the projects root that belong to the likeness, or none
    /// when no projects root is known.</summary>
    private IReadOnlyList<string> RunFoldersOf(string likenessId)
    {
        // With no data root or an empty projects root, the likeness is treated as owning no run
        // folders.
        var projectsRoot = _dataRoot?.Current?.ProjectsRoot;
        if (string.IsNullOrEmpty(projectsRoot))
        {
            return Array.Empty<string>();
        }
        return ProtectedPaths.FoldersOwnedBy(projectsRoot, likenessId);
    }

    /// <summary>Why the likeness's run files cannot be deleted now, or null when they can.</summary>
    private string? RunFilesWithheld(string name) =>
        _retirement is null
            ? LikenessDeletionCopy.CannotDeleteRunFiles(name)
            : _runState?.Presence switch
            {
                RunPresence.Held => "Training is running. This likeness can be deleted once it finishes.",
                RunPresence.LeftGoing => RunLeftGoingRefusal,
                _ => null,
            };

    /// <summary>
    /// Rename the likeness that was asked for to the typed name, when it is still the current
    /// identity, still a draft, and the name is long enough, changed and not taken.
    /// </summary>
    private void KeepTheAskedName()
    {
        // Does nothing unless a rename was asked for through AskForTheName.
        if (_renamingId is not { } id)
        {
            return;
        }
        // When the current identity has changed, ignoring case on the id, the request is dropped.
        if (_identities?.Current is not { } current || !string.Equals(current.Id, id, StringComparison.OrdinalIgnoreCase))
        {
            _renamingId = null;
            return;
        }
        // The request is also dropped once the likeness is no longer a draft; an id missing from
        // the registry, or no registry, still passes.
        if (_registry?.Likenesses.FirstOrDefault(entry =>
                string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)) is { } found
            && found.State != LikenessProgress.Empty)
        {
            _renamingId = null;
            return;
        }
        var trimmed = Name.Trim();
        // The request stays pending without renaming when the trimmed name is too short (for
        // example "Al", length 2), unchanged, or used by another likeness.
        if (trimmed.Length < 3
            || string.Equals(trimmed, current.Name, StringComparison.Ordinal)
            || _registry?.NameTakenBy(trimmed, id) is not null)
        {
            return;
        }
        // Disk and permission errors leave the old name in place silently; any other exception
        // propagates.
        try
        {
            _identities.Rename(id, trimmed);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Carries out <see cref="AskToDeleteThisLikeness"/>'s answer: with its run files when the
    /// likeness has run folders, otherwise only the draft.
    /// </summary>
    private void DeleteThisLikeness(string likenessId, string name)
    {
        // Checked again because the screen, the import or a made part may have changed while the
        // notice was open.
        if (!IsTheLikenessOnScreen(likenessId) || IsImporting || HasAPartMade(likenessId))
        {
            return;
        }
        var runFolders = RunFoldersOf(likenessId);
        if (runFolders.Count > 0)
        {
            // The delete with run files is started here and not awaited.
            DeleteWithItsRunFilesAsync(likenessId, name, runFolders);
            return;
        }
        // With no run folders, only the draft is deleted.
        DeleteTheDraft(likenessId);
    }
}
