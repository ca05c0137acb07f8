/*
 * Runs the training screen's state. Apply folds each worker progress report into the log, step and
 * epoch counts, loss history, percent, pause flags and a finish estimate. Most commands just raise
 * events, and public methods such as ConfirmUserPause, ReportStopped, Block and
 * CompleteFirstLookPrep set the matching state. Any raised change outside RunOutputs re-runs
 * RefreshRun, one re-entry-guarded pass that rebuilds the sentence, strip, buttons, progress line,
 * status, faults and device tiles, and decides when the training-ended mail goes out. A separate
 * handler keeps the stage ledger in step, and the finish estimate keeps the strongest source seen:
 * local plan, rented-card table, then the trainer's ETA.
 */
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Licensing;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Notifications;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Machine;
using DradeDor.Sections.Settings;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod.Billing;
using Calletec.Runtime.Manifest;
using Calletec.Worker.Client;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MachineCopy = DradeDor.Sections.Machine.MachineCopy;

namespace DradeDor.Ceremony.Passage;

/// <summary>The Running screen: this run's log, progress, ETA and controls.</summary>
public sealed partial class PassageViewModel : ObservableObject, IDisposable
{
    private readonly TimeProvider _clock;
    private readonly IMotionSettings? _motion;
    private readonly IUiDispatcher? _dispatcher;
    /// <summary>
    /// Each command is held as a concrete RelayCommand so NotifyCommandStates can re-query its
    /// CanExecute whenever the state it reads moves; the public properties hand them out only as
    /// IRelayCommand, so the view cannot raise CanExecuteChanged itself.
    /// </summary>
    private readonly RelayCommand _cancelCommand;
    private readonly RelayCommand _resumeCommand;
    private readonly RelayCommand _pauseCommand;
    private readonly RelayCommand _resumeTrainingCommand;
    private readonly RelayCommand _trainAgainCommand;
    private readonly RelayCommand _stopBlockingWorkerCommand;
    private readonly RelayCommand _overrideCommand;
    /// <summary>
    /// The three ask commands wrap cancel, blocking-worker stop and override: each borrows the
    /// wrapped command's CanExecute and, where a question exists, puts a decision box in front of
    /// it.
    /// </summary>
    private readonly RelayCommand _askToStopTrainingCommand;
    private readonly RelayCommand _askToStopBlockingWorkerCommand;
    private readonly RelayCommand _askToOverrideCommand;
    private readonly INoticeBox? _notice;
    private readonly ITechnicalRecord? _technicalRecord;
    private readonly IEntitlementWatch? _entitlements;
    /// <summary>
    /// Not readonly because AttachPhotographs and AttachCloudGpu supply these after construction;
    /// until then the commands and links that read them stay disabled or hidden.
    /// </summary>
    private IPhotographsSurface? _photographs;
    private ICloudGpuSurface? _cloudGpu;
    private readonly RelayCommand _goToPhotographsCommand;
    private readonly RelayCommand _openCloudGpuCommand;
    private readonly RelayCommand _continueToCeremonyCommand;
    private readonly RelayCommand _renderDownloadCommand;
    private readonly RelayCommand _renderSettingsCommand;
    private readonly RelayCommand _stoppedRepairCommand;
    /// <summary>
    /// How many lines the latest Block appended to the tail of FilteredLog, so TakeBackBlockDetail
    /// can remove exactly that many from the end when the block is replaced or cleared.
    /// </summary>
    private int _blockDetailLines;
    /// <summary>
    /// Set only when the latest Block wrote a record, so clearing the block clears that record and
    /// leaves a record written by ReportStopped or KeepFaultRecord in place.
    /// </summary>
    private bool _blockWroteRecord;
    /// <summary>
    /// Both flags come from Block's arguments and choose which remedies the start-fault card
    /// offers: the subscription page or the Cloud GPU link. ClearBlock resets both to false.
    /// </summary>
    private bool _entitlementBlock;
    private bool _cloudGpuBlock;
    /// <summary>
    /// The override on offer and the question asked before carrying it out; Block drops the
    /// question whenever no override is offered, so a question never appears without an action
    /// behind it.
    /// </summary>
    private BlockOverride? _override;
    private PassageAsk? _overrideAsk;
    private PassageAsk? _blockingWorkerStopAsk;
    private bool _isOverriding;
    private string? _likenessName;
    private int _photographCount;
    private ReAttachState _attachState;
    /// <summary>
    /// The rule-driven hold (credit or out of memory), kept apart from _isUserPaused, the owner's
    /// own pause; many checks test both, and each has its own resume command.
    /// </summary>
    private bool _isPaused;
    /// <summary>
    /// Set from a Resume press until EndResume is called with that press's number; _resumePress
    /// numbers the presses so a late EndResume for an older press cannot end a newer one.
    /// </summary>
    private bool _resumeAsked;
    private int _resumePress;
    /// <summary>
    /// Set from a wake press until the stream shows the run going again or the wake fails, keeping
    /// ResumeTrainingCommand disabled meanwhile so the owner cannot send a second wake.
    /// </summary>
    private bool _wakeAsked;
    /// <summary>
    /// Set by RunNotFollowed and cleared by RunUnderWay and RunEnded; while set, ShowsRunActions is
    /// false and the bottom bar offers no pause, resume or stop for the run.
    /// </summary>
    private bool _notFollowed;
    private bool _isCreditPaused;
    private bool _isUserPaused;
    private string? _pauseReason;
    private string? _pauseFailureNotice;
    private string? _rawError;
    private string? _startFault;
    private string? _startFaultTip;
    private string? _blockingWorkerStopLabel;
    private string? _blockingWorkerStopFailure;
    private bool _isStoppingBlockingWorker;
    /// <summary>
    /// The instant training is expected to end, whichever ArrivalSource set it; null while there is
    /// no estimate. Setting it starts the countdown ticker and raises the time texts.
    /// </summary>
    private DateTimeOffset? _firstLightArrival;
    /// <summary>
    /// _plannedTotalSteps comes from SetPlan and _liveTotalSteps from the trainer's reports;
    /// TotalSteps prefers the live figure once it is above zero, and ClearForNewRun zeroes both.
    /// </summary>
    private int _plannedTotalSteps;
    private int _currentStep;
    private int _liveTotalSteps;
    /// <summary>
    /// Kept clamped to 0..100 by Apply; any value of 0 or below hides PercentText, so nothing shows
    /// before the trainer reports progress.
    /// </summary>
    private double _percent;
    private string? _stageText;
    private string? _modelBytesText;
    private int _currentEpoch;
    private int _totalEpochs;
    private string? _stopNotice;
    private NamedToolsGap? _stoppedToolsGap;
    private string? _toolsRepairedNote;
    /// <summary>
    /// Together these three flags decide which end state the screen reads as; CanTrainAgain needs
    /// the run over with neither the crown standing nor the ceremony awaited.
    /// </summary>
    private bool _runIsOver;
    private bool _crownStanding;
    private bool _awaitingCeremonyContinue;
    /// <summary>
    /// _firstLookPrepComplete marks the after-training pictures as done or failed;
    /// _firstLookFollows keeps the local sampler running after training ends, because those
    /// pictures still use the machine.
    /// </summary>
    private bool _firstLookPrepComplete;
    private bool _firstLookFollows;
    private FirstSceneFailure? _firstSceneFailure;
    /// <summary>
    /// Per-picture progress from ReportComparisonProgress; a total of 0 means the stream has not
    /// said a count yet, so PictureTotal falls back to its defaults and the progress bar stays
    /// indeterminate.
    /// </summary>
    private int _comparisonPictureCurrent;
    private int _comparisonPictureTotal;
    private string? _comparisonPictureExpression;
    private string? _comparisonPictureVersionLabel;
    /// <summary>
    /// Ticks every 30 seconds so the remaining-time texts count down between reports; created
    /// lazily by EnsureRemainingTicker and disposed on a terminal report or on Dispose.
    /// </summary>
    private ITimer? _remainingTicker;
    /// <summary>
    /// Set when a report said Paused, so a later report without the flag clears the owner's pause
    /// only when the stream itself had confirmed it, not on every unpaused report.
    /// </summary>
    private bool _streamSaidPaused;
    /// <summary>
    /// True once a Done, Cancelled or error report arrived; hides the ETA until ClearPause reopens
    /// it for a resumed run.
    /// </summary>
    private bool _runSettled;
    private bool _disposed;
    private bool _showsRenderSettings;
    private string? _recommendedCheckpoint;
    private readonly ILinkLauncher? _links;
    private readonly RelayCommand<PassageCheckpointRow>? _showVersionFolderCommand;

    /// <summary>A captioned line that frames the learning graph on the run and done screens.</summary>
    public const string LearningGraphHelp = "Calletec measures how far each guess lands from your photographs. " +
        "The line climbs as that error falls, and its height is the share of the error this run began with that is now gone. " +
        "A falling error means the guesses fit these photographs more closely. It is not a measure of resemblance, so it " +
        "cannot tell you which version looks most like the person. " +
        "The faint uprights mark where one round through your photographs ended and the next began.";

    /// <summary>Shown beside the graph until training has measured something.</summary>
    public const string NoMeasurementYet = "No measurement yet.";

    /// <summary>How the graph formats each measurement as text.</summary>
    public const string LossFigureFormat = "0.####";

    /// <summary>What the wait screen says alongside the progress: training continues.</summary>
    public const string TrainingWaitCopy = "You can close Calletec; training carries on.";

    /// <summary>What the wait screen says once training has stopped before reaching the end.</summary>
    public const string StoppedCopy = "Training stopped before it finished.";

    /// <summary>The question the owner is asked before training is ended.</summary>
    public const string StopTrainingAskHeading = "Stop training?";

    /// <summary>Why the question is worth asking: ending training cannot be undone.</summary>
    public const string StopTrainingAskBody =
        "The run ends now and cannot pick up where it stopped. Your photographs and settings stay as they are.";

    /// <summary>What the decision box's yes button says, instead of a bare "Yes".</summary>
    public const string StopTrainingAnswer = "Stop training";

    /// <summary>What the decision box's no button says, instead of a bare "No".</summary>
    public const string KeepTrainingAnswer = "Keep training";

    /// <summary>What the wait screen says once training has finished and the versions can be compared.</summary>
    public const string CompletedCopy = "Training finished. Every version is saved.";

    /// <summary>Wording for the finished screen when this run saved only one version to compare.</summary>
    public const string OneVersionCompletedCopy = "Training finished. The version is saved.";

    /// <summary>Shown while the comparison pictures are being made.</summary>
    public const string MakingComparisonCopy = "Making the comparison";

    /// <summary>Once the comparison pictures are made.</summary>
    public const string ComparisonReadyCopy = "The comparison is ready";

    /// <summary>Fraction label before the picture stream has reported a count.</summary>
    public const string ComparisonProgressCopy = "Picture 1 of 20.";

    /// <summary>Wording while the single first-look picture is the only work left.</summary>
    public const string MakingFirstLookCopy = "Making your first look";

    /// <summary>Fraction label while only the single picture remains.</summary>
    public const string OnePictureProgressCopy = "One picture.";

    /// <summary>What the owner is asked to wait for while the first look is prepared.</summary>
    public const string PreparingFirstLookCopy =
        "Preparing your first look at the likeness. This takes a few minutes on most machines.";

    /// <summary>Once the first look has been made.</summary>
    public const string FirstLookReadyCopy = "Your first look is ready.";

    /// <summary>The button label when the comparison is complete.</summary>
    public const string ContinueLabel = "See the comparison";

    /// <summary>Continue label when the single first-look picture is all there is.</summary>
    public const string SeeFirstLookLabel = "See your first look";

    /// <summary>Label when the first scene failed but the crown can still open.</summary>
    public const string ContinueOnLabel = "Continue";

    public const string TrainAgainLabel = "Train again";

    public const string GoToPhotographsLabel = "Go to Your Photographs";

    /// <summary>The stopped run's third line, echoing what Train again will do.</summary>
    public const string TrainAgainNote = "It uses your photographs and settings as they are now.";

    /// <summary>The line above the record, in the failure panel.</summary>
    public const string RecordLead = "If you ask for help, send this record:";

    public const string ShowVersionFileLabel = "Show the file";

    /// <summary>The activity's own wording while training runs.</summary>
    internal const string RunActivityCopy = "Training.";

    public const string StopEndedUnheardSentence = "The run stopped reporting before Calletec heard it end.";
    /// <summary>
    /// _stopEndedUnheard picks a dedicated sentence for a run whose reports ended after Stop
    /// without a terminal report; _isStopping spans from the Stop press until a terminal report,
    /// StopEndedUnheard or ClearStopping.
    /// </summary>
    private bool _stopEndedUnheard;
    private bool _isStopping;

    /// <summary>The trainer's phase name while it fetches its model.</summary>
    internal const string HydratePhase = "hydrate";

    /// <summary>Shown while the trainer fetches its model.</summary>
    internal const string HydrateStageName = "Getting the model";
    internal const string StartingTheTrainerStage = "Starting the trainer";
    internal const string ReadingThePhotographsStage = "Reading the photographs";
    internal const string ReadingTheCaptionsStage = "Reading the captions";
    internal const string TrainingStage = "Training";
    internal const string MakingTheComparisonStage = "Making the comparison";

    /// <summary>
    /// _ledger is created on the first read of Ledger; _ledgerRowsBuilt, _ledgerRowsRented and
    /// _ledgerExtraStage remember the rows last passed to Show, so RefreshEffort rebuilds rows only
    /// when one of them would change.
    /// </summary>
    private EffortLedgerViewModel? _ledger;
    private IDisposable? _ledgerTracking;
    private bool _ledgerRowsRented;
    private string? _ledgerExtraStage;
    private bool _ledgerRowsBuilt;
    /// <summary>
    /// Set by KeepEffortAliveForCeremony so the ledger stays working on the comparison row after
    /// the stream has stopped being busy.
    /// </summary>
    private bool _ceremonyHoldsEffort;
    /// <summary>
    /// The card the card-table estimate was made for, so a repeat report for the same card does not
    /// re-time the finish; cleared whenever that estimate is withdrawn or the rented run is left.
    /// </summary>
    private string? _estimatedCard;
    /// <summary>
    /// The local plan's minutes and the arrival they gave at SetPlan time; kept so
    /// PresentTheLocalPlan can show the plan again if a rented run is left.
    /// </summary>
    private int _localPlanMinutes;
    private DateTimeOffset? _localPlanArrival;
    /// <summary>
    /// Which source set FirstLightArrival. The trainer's ETA replaces anything, the card table
    /// stops once the trainer has spoken, and the local plan only fills an estimate that is empty.
    /// </summary>
    private ArrivalSource _arrivalSource;

    /// <summary>Where the owner's arrival estimate came from, weakest to strongest.</summary>
    private enum ArrivalSource { None, LocalPlan, CardTable, Trainer }

    /// <summary>The disclosure's words for the record behind the short sentence.</summary>
    public const string RecordTip = "If you ask for help, send this record.";

    /// <summary>What the status reads when nothing else is said.</summary>
    public const string GettingReadyLabel = "Getting ready";

    /// <summary>What the status reads while a rented card is being got.</summary>
    public const string GettingACardLabel = "Getting a card";

    public const string ComparisonLabel = "Comparison";

    public const string FirstPictureLabel = "First picture";

    /// <summary>The line's last mark.</summary>
    public const string FirstLookLabel = "First look";

    public const string PausedLabel = "Paused";

    /// <summary>A stopped run's name on the line and in the status.</summary>
    public const string StoppedWordOnTheLine = "Stopped";

    /// <summary>What the finish shows before training has a pace of its own.</summary>
    public const string TimingWord = "Timing";

    public const string PausedWord = "Paused";

    /// <summary>What the bottom bar says while training is held by the owner.</summary>
    public const string PausedSentence = "Paused. Nothing is lost, and the card stays reserved.";

    public const string ComparisonReadySentence = "The comparison is ready.";

    /// <summary>What the bottom bar says once Stop is pressed and the run has not ended yet.</summary>
    public const string StoppingSentence = "Stopping the run.";

    public const string NotAMeasureOfResemblance = "Not a measure of resemblance.";

    public const string ErrorTileLabel = "Error";

    public const string BestLabel = "Best";

    public const string PictureModelLabel = "Picture model";

    public const string PauseLabel = "Pause";

    public const string StopLabel = "Stop";

    public const string ResumeLabel = "Resume";

    /// <summary>The card's status while the owner holds the run.</summary>
    public const string ReservedWord = "Reserved";

    /// <summary>Said under the sentence when a run started on battery power.</summary>
    public const string OnBatteryLine =
        "This computer is on battery. Training keeps it awake and runs the battery down, " +
        "so plug it in.";

    /// <summary>Pictures the comparison makes when the stream has not said a count.</summary>
    public const int ComparisonPictureCount = 20;

    /// <summary>
    /// Fractions of the progress line: setup fills 0 up to the ready share (0.11 local, 0.18
    /// rented), the comparison takes the last 0.16, and training spans what lies between, so a
    /// local run trains from 0.11 to 0.84.
    /// </summary>
    private const double LocalReadyShare = 0.11;
    private const double RentedReadyShare = 0.18;
    private const double ComparisonShare = 0.16;

    private RunSentenceTone _runSentenceTone;
    private string? _runSentenceNote;
    private bool _runSentenceNoteIsWarn;
    /// <summary>
    /// _runWasBusy remembers the last busy state so ReadPowerAtStart reads the power source only on
    /// the idle-to-busy edge; _startedOnBattery holds that reading for the battery warning.
    /// </summary>
    private bool _runWasBusy;
    private bool _startedOnBattery;
    private RunStrip _strip;
    private bool _prefetchDownloadIsPrimary;
    /// <summary>
    /// Re-entry guard for RefreshRun: the property changes the pass raises come back through
    /// OnRunFactChanged and OnRunPartChanged and are ignored while it is set.
    /// </summary>
    private bool _refreshingRun;
    /// <summary>
    /// Keeps HookRun and UnhookRun idempotent, so a second call neither doubles nor removes the
    /// subscriptions twice.
    /// </summary>
    private bool _runHooked;
    /// <summary>
    /// Set once the local sampler delivered a reading for this run; CardStatus needs it before
    /// reporting Ready, and OnRunMachineChanged silences the card only after it.
    /// </summary>
    private bool _cardHasSampled;

    /// <summary>True while the trainer's last named phase was training.</summary>
    private bool _trainPhase;

    /// <summary>
    /// Lazily built device tiles; ClearRunTiles and the rented-switch paths null them so the next
    /// read of RunCard or RunComputer builds devices of the right kind.
    /// </summary>
    private MachineDeviceViewModel? _runCard;
    private MachineHostViewModel? _runComputer;
    private MachineDeviceViewModel? _runHost;

    public const string ReadyAtAboutLabel = "Ready at about";

    /// <summary>The status word once training has finished.</summary>
    public const string TrainingFinishedWord = "Training finished";
    /// <summary>
    /// Written by ReadStatus on every refresh pass and bound by the view; each appears in
    /// RunOutputs so writing it does not start another pass.
    /// </summary>
    private string? _statusFigure;
    private bool _statusIsFailed;
    private SetupTip? _statusTip;
    private bool _showsReadyTime;
    private string? _readyTime;
    private bool _readyTimeIsWord;
    private SetupTip? _readyTimeTip;
    /// <summary>
    /// Mail state: _mailedTraining is the job the ending notice will name, _trainingBefore the job
    /// recorded before this run began, _trainingAwaitsJob whether this run's job is still unknown,
    /// and _trainingStoppedQuietly a stop seen without a notice or the owner's press.
    /// </summary>
    private readonly EmailNotifications? _email;
    private readonly IPassageRecordStore? _runs;
    private JobId? _mailedTraining;
    private bool _trainingStoppedQuietly;
    /// <summary>
    /// Set by the owner's Stop press so a stopped run mails as stopped even when no stop notice was
    /// reported; cleared once the mail goes out, on ClearStopping and on a new run.
    /// </summary>
    private bool _ownerAskedToStop;
    private JobId? _trainingBefore;
    private bool _trainingAwaitsJob;

    /// <summary>
    /// The full log with every line, including step redraws; constructed with the same 1000 that
    /// caps FilteredLog in Apply.
    /// </summary>
    private readonly PassageLogAccumulator _log = new PassageLogAccumulator(1000);
    /// <summary>
    /// These start empty rather than null, so counts and indexes read before the first report are
    /// zero.
    /// </summary>
    private IReadOnlyList<string> _checkpoints = [];
    private IReadOnlyList<double> _lossHistory = [];
    private IReadOnlyList<int> _epochBoundaries = [];

    public JobActivityViewModel Activity { get; } = new JobActivityViewModel();

    public PassageModelPrefetchViewModel ModelPrefetch { get; } = new PassageModelPrefetchViewModel();

    /// <summary>The log minus the trainer's per-step progress lines. The raw accumulator keeps everything.</summary>
    public ObservableCollection<string> FilteredLog { get; } = new();

    /// <summary>The line's canvas, assembled from the run's own facts.</summary>
    private PassageLineModel _line = PassageLineModel.Empty;

    /// <summary>The bottom working bar's left line.</summary>
    private string _runSentence = "You can close Calletec; training carries on.";

    /// <summary>What the picture strip holds right now.</summary>
    private IReadOnlyList<RunPicture> _pictures = [];

    /// <summary>The bottom working bar's buttons, in placement order.</summary>
    private IReadOnlyList<RunCommand> _runCommands = [];

    /// <summary>Reads whether the computer runs on battery.</summary>
    public IPowerSourceReader PowerReader { get; init; } = SystemPowerSourceReader.Instance;

    /// <summary>The error tile's explanation.</summary>
    public SetupTip ErrorTileTip { get; } = new SetupTip(ErrorTileLabel,
        [
            "How far each guess lands from your photographs. The line climbs as the error falls: the higher, the closer the guesses fit them.",
            "It cannot say which version looks most like the person; the comparison after training does that.",
        ],
        "The faint uprights mark where each round through your photographs began. The first round, in grey, is noise.");

    private string _statusWord = GettingReadyLabel;

    /// <summary>What kind of sentence was just said.</summary>
    private RunSentenceMark _sentenceMark = RunSentenceMark.Information;

    /// <summary>Needs worth showing right now, most serious first.</summary>
    private IReadOnlyList<RunFault> _faults = [];

    /// <param name="technicalRecord">Where a stopped run's record is kept; null keeps nothing to reveal.</param>
    /// <param name="links">Opens a version's folder; null leaves it unavailable.</param>
    /// <param name="notice">Asks the plain-language decision questions.</param>
    /// <param name="entitlements">Reports the subscription's state, so the pass remedy can follow it.</param>
    /// <param name="email">Sends the training completion notice; null keeps the run mail-free.</param>
    /// <param name="work">Tracks the run as work in progress; null tracks nothing.</param>
    /// <param name="runs">Names the run the completion notice follows.</param>
    public PassageViewModel(TimeProvider clock, IMotionSettings? motion = null, IUiDispatcher? dispatcher = null,
        ITechnicalRecord? technicalRecord = null, ILinkLauncher? links = null, ITextClipboard? clipboard = null,
        ISystemTelemetrySampler? telemetrySampler = null, IEntitlementWatch? entitlements = null,
        IWorkInProgress? work = null, INoticeBox? notice = null, EmailNotifications? email = null,
        IPassageRecordStore? runs = null)
    {
        // Only the clock is required; every other collaborator may be null, and its absence leaves
        // the matching feature off.
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
        _notice = notice;
        _email = email;
        _runs = runs;
        // The record store is watched only when mail can be sent, since OnTrainingRecordChanged
        // serves only the mail path.
        if (_runs is not null && _email is not null)
            _runs.Changed += OnTrainingRecordChanged;
        RentedRun = new RentedMachineReadoutViewModel(clock, RentedWork.Training);
        _motion = motion;
        _dispatcher = dispatcher;
        _technicalRecord = technicalRecord;
        _links = links;
        // Opening a version's folder needs both a launcher and a row whose file name has a
        // directory part; CanShowVersionFolder checks both.
        _showVersionFolderCommand = new RelayCommand<PassageCheckpointRow>(ShowVersionFolder, CanShowVersionFolder);
        _entitlements = entitlements;
        Record = new TechnicalRecordNoticeViewModel(clock, links: links, clipboard: clipboard, dispatcher: dispatcher);
        if (_entitlements is not null)
            _entitlements.Changed += OnEntitlementsChanged;
        // Local telemetry exists only with a sampler; without a dispatcher the sampler gets a new
        // AvaloniaUiDispatcher to post through.
        if (telemetrySampler is not null)
            Machine = new PassageTelemetryViewModel(telemetrySampler, clock, dispatcher ?? new AvaloniaUiDispatcher());

        // Stop is offered while the activity is busy and neither paused by a rule nor already
        // stopping; Resume needs a rule pause and no resume press still in flight.
        _cancelCommand = new RelayCommand(RequestStop, () => Activity.IsBusy && !IsPaused && !IsStopping);
        _resumeCommand = new RelayCommand(RequestResume, () => IsPaused && !_resumeAsked);
        // The owner's pause also needs the run unblocked and on this machine: a rented card cannot
        // be paused from here.
        _pauseCommand = new RelayCommand(RequestUserPause,
            () => Activity.IsBusy && !IsUserPaused && !IsPaused && !IsBlocked && !RunsOnARentedGpu);
        _resumeTrainingCommand = new RelayCommand(RequestWake, () => IsUserPaused && !_wakeAsked);
        _trainAgainCommand = new RelayCommand(() => TrainAgainRequested?.Invoke(this, EventArgs.Empty),
            () => CanTrainAgain);
        _stopBlockingWorkerCommand = new RelayCommand(RequestBlockingWorkerStop,
            () => BlockingWorkerStopLabel is not null && !IsStoppingBlockingWorker);
        _overrideCommand = new RelayCommand(RequestOverride, () => ShowsOverride && !IsOverriding);
        // Each ask command borrows its target's CanExecute, so the confirming button is enabled
        // exactly when the action itself would run.
        _askToStopTrainingCommand = new RelayCommand(AskToStopTraining, () => _cancelCommand.CanExecute(null));
        _askToStopBlockingWorkerCommand = new RelayCommand(AskToStopBlockingWorker,
            () => _stopBlockingWorkerCommand.CanExecute(null));
        _askToOverrideCommand = new RelayCommand(AskToOverride, () => _overrideCommand.CanExecute(null));
        _goToPhotographsCommand = new RelayCommand(GoToPhotographs, () => _photographs is not null);
        _openCloudGpuCommand = new RelayCommand(OpenCloudGpu, () => _cloudGpu is not null);
        _continueToCeremonyCommand = new RelayCommand(
            () => ContinueToCeremonyRequested?.Invoke(this, EventArgs.Empty),
            () => CanContinueToCeremony);
        _renderDownloadCommand = new RelayCommand(
            () => RenderDownloadRequested?.Invoke(this, EventArgs.Empty),
            () => ModelPrefetch.ShowsDownloadButton);
        _renderSettingsCommand = new RelayCommand(
            () => RenderSettingsRequested?.Invoke(this, EventArgs.Empty),
            () => ShowsRenderSettings);
        _stoppedRepairCommand = new RelayCommand(RequestStoppedRepair, () => _stoppedToolsGap is not null);
        _firstSceneRemedyCommand = new RelayCommand(RequestFirstSceneRemedy, () => ShowsFirstSceneRemedy);
        // The prefetch card's download button and lead text feed this screen's headline, remedy
        // and model-row properties, so those two changes are forwarded here.
        ModelPrefetch.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PassageModelPrefetchViewModel.ShowsDownloadButton))
            {
                _renderDownloadCommand.NotifyCanExecuteChanged();
                NotifyHeadlineChanged();
            }
            else if (e.PropertyName == nameof(PassageModelPrefetchViewModel.HasLeadText))
            {
                OnPropertyChanged(nameof(ShowsModelRowLead));
            }
        };
        // HookEffort subscribes to PropertyChanged before HookRun does, so on each change the
        // ledger is refreshed before RefreshRun reads its rows and active title.
        HookEffort(work);
        HookRun();
    }

    public event EventHandler? CancelRequested;
    public event EventHandler? ResumeRequested;
    public event EventHandler? PauseTrainingRequested;
    public event EventHandler? ResumeTrainingRequested;
    public event EventHandler? TrainAgainRequested;
    public event EventHandler? BlockingWorkerStopRequested;
    public event EventHandler? OverrideRequested;
    public event EventHandler? ContinueToCeremonyRequested;
    public event EventHandler? RenderDownloadRequested;
    public event EventHandler? RenderSettingsRequested;
    public event EventHandler<NamedToolsGap>? StoppedRepairRequested;

    public PassageTelemetryViewModel? Machine { get; }

    /// <summary>Whether there is a device to read out: this machine's own sampler or a rented card.</summary>
    public bool HasMachineReadout => Machine is not null || RunsOnARentedGpu;

    /// <summary>True while the model card offers the graphics-card settings.</summary>
    public bool ShowsRenderSettings
    {
        get => _showsRenderSettings;
        private set
        {
            // The settings command's CanExecute reads this flag, so it is re-queried only when the
            // flag actually changes.
            if (SetProperty(ref _showsRenderSettings, value))
                _renderSettingsCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Starts the picture model's own fetch.</summary>
    public IRelayCommand RenderDownloadCommand => _renderDownloadCommand;

    /// <summary>Opens Settings to the machine's graphics-card panel.</summary>
    public IRelayCommand RenderSettingsCommand => _renderSettingsCommand;

    /// <summary>What only the settings or a download can give this machine (null clears both).</summary>
    public void SetRenderSetupGap(RenderSetupGap? gap)
    {
        // A null gap clears both the prefetch lead and the settings offer; otherwise the gap's
        // notice and download offer go to the prefetch card and its settings offer sets
        // ShowsRenderSettings.
        if (gap is not { } lead)
        {
            ModelPrefetch.SetRenderSetupLead(null, false);
            ShowsRenderSettings = false;
            return;
        }
        ModelPrefetch.SetRenderSetupLead(lead.Notice, lead.OffersDownload);
        ShowsRenderSettings = lead.OffersSettings;
    }

    /// <summary>True under the reduce-motion setting.</summary>
    public bool ReducedMotion => _motion?.ReducedMotion ?? false;

    public string? LikenessName { get => _likenessName; set => SetProperty(ref _likenessName, value); }
    public int PhotographCount { get => _photographCount; set { if (SetProperty(ref _photographCount, value)) OnPropertyChanged(nameof(WaitCopy)); } }
    /// <summary>The worker link's current state.</summary>
    public ReAttachState AttachState { get => _attachState; set => SetProperty(ref _attachState, value); }

    /// <summary>True while training is held by a rule (credit or memory).</summary>
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            // A rule pause changes which commands can run, whether the credit link shows and
            // whether the wait copy hides, so all three are raised with it.
            if (SetProperty(ref _isPaused, value))
            {
                NotifyCommandStates();
                OnPropertyChanged(nameof(ShowsCreditPauseLink));
                OnPropertyChanged(nameof(ShowsWaitCopy));
            }
        }
    }

    /// <summary>True while the hold is the balance one, so the notice can carry the Cloud GPU link.</summary>
    public bool IsCreditPaused
    {
        get => _isCreditPaused;
        private set { if (SetProperty(ref _isCreditPaused, value)) OnPropertyChanged(nameof(ShowsCreditPauseLink)); }
    }

    /// <summary>Whether the notice can open Cloud GPU.</summary>
    public bool ShowsCreditPauseLink => IsCreditPaused && IsPaused && _cloudGpu is not null;

    /// <summary>True while the owner has paused training.</summary>
    public bool IsUserPaused
    {
        get => _isUserPaused;
        private set
        {
            // An owner's pause swaps the arrival and remaining texts for a dash and "paused",
            // replaces the wait copy with the badge notice, and hides the pause control.
            if (SetProperty(ref _isUserPaused, value))
            {
                NotifyCommandStates();
                OnPropertyChanged(nameof(ArrivalText));
                OnPropertyChanged(nameof(RemainingText));
                OnPropertyChanged(nameof(UserPausedNotice));
                OnPropertyChanged(nameof(WaitCopy));
                OnPropertyChanged(nameof(ShowsWaitCopy));
                OnPropertyChanged(nameof(ShowsPauseControl));
            }
        }
    }

    /// <summary>The badge line once the owner has paused.</summary>
    public string? UserPausedNotice => IsUserPaused
        ? "Training is paused and holds its place. Nothing is lost. The graphics card stays reserved until you resume."
        : null;

    /// <summary>The line about a pause or wake that could not be honoured.</summary>
    public string? PauseFailureNotice { get => _pauseFailureNotice; private set => SetProperty(ref _pauseFailureNotice, value); }

    public string? PauseReason { get => _pauseReason; private set => SetProperty(ref _pauseReason, value); }

    /// <summary>The worker's own error line, kept for the record.</summary>
    public string? RawError { get => _rawError; private set => SetProperty(ref _rawError, value); }

    /// <summary>Why the run cannot start, said plainly; null while there is nothing in the way.</summary>
    public string? StartFault
    {
        get => _startFault;
        private set
        {
            // Setting or clearing the fault flips IsBlocked, which gates the pause command, the
            // start-fault card and the override offer, so all are raised together.
            if (SetProperty(ref _startFault, value))
            {
                OnPropertyChanged(nameof(IsBlocked));
                OnPropertyChanged(nameof(ShowsStartFaultCard));
                OnPropertyChanged(nameof(ShowsOverride));
                NotifyCommandStates();
            }
        }
    }

    /// <summary>
    /// An empty string counts as no fault, the same as ClearBlock's null.
    /// </summary>
    public bool IsBlocked => !string.IsNullOrEmpty(StartFault);

    /// <summary>What the start-fault sentence's disclosure reveals.</summary>
    public string? StartFaultTip { get => _startFaultTip; private set => SetProperty(ref _startFaultTip, value); }

    /// <summary>What the start-fault card's stop remedy says; null when there is no blocking worker to stop.</summary>
    public string? BlockingWorkerStopLabel
    {
        get => _blockingWorkerStopLabel;
        private set
        {
            if (SetProperty(ref _blockingWorkerStopLabel, value))
            {
                OnPropertyChanged(nameof(CanStopBlockingWorker));
                NotifyCommandStates();
            }
        }
    }

    public bool CanStopBlockingWorker => BlockingWorkerStopLabel is not null;

    /// <summary>True from the blocking-worker stop gesture until it succeeds or fails.</summary>
    public bool IsStoppingBlockingWorker
    {
        get => _isStoppingBlockingWorker;
        private set
        {
            // While a blocking-worker stop is under way the stop and its ask command are disabled.
            if (SetProperty(ref _isStoppingBlockingWorker, value))
                NotifyCommandStates();
        }
    }

    /// <summary>The stop gesture's plain-language refusal; null clears it on the next attempt.</summary>
    public string? BlockingWorkerStopFailure
    {
        get => _blockingWorkerStopFailure;
        private set => SetProperty(ref _blockingWorkerStopFailure, value);
    }

    public IRelayCommand StopBlockingWorkerCommand => _stopBlockingWorkerCommand;
    public IRelayCommand AskToStopBlockingWorkerCommand => _askToStopBlockingWorkerCommand;

    /// <summary>What the override choice says.</summary>
    public string? OverrideLabel => _override?.Label;

    /// <summary>The line above the choice; hidden when the choice asks first.</summary>
    public string? OverrideNote => _overrideAsk is not null ? null : _override?.Note;

    /// <summary>Whether the blocked state can be overridden at all.</summary>
    public bool ShowsOverride => (IsBlocked || IsOverriding) && _override is not null;

    /// <summary>Whether the start-fault card has anything in it.</summary>
    public bool ShowsStartFaultCard => IsBlocked || IsOverriding;

    /// <summary>True from the override choice until it is settled.</summary>
    public bool IsOverriding
    {
        get => _isOverriding;
        private set
        {
            if (SetProperty(ref _isOverriding, value))
            {
                OnPropertyChanged(nameof(ShowsOverride));
                OnPropertyChanged(nameof(ShowsStartFaultCard));
                NotifyCommandStates();
            }
        }
    }

    public IRelayCommand OverrideCommand => _overrideCommand;

    public IRelayCommand AskToOverrideCommand => _askToOverrideCommand;

    public DateTimeOffset? FirstLightArrival
    {
        get => _firstLightArrival;
        private set
        {
            // A new arrival refreshes the time texts and the wait copy, and starts the countdown
            // ticker if none runs yet.
            if (SetProperty(ref _firstLightArrival, value))
            {
                OnPropertyChanged(nameof(ArrivalText));
                OnPropertyChanged(nameof(RemainingText));
                OnPropertyChanged(nameof(WaitCopy));
                EnsureRemainingTicker();
            }
        }
    }

    public IReadOnlyList<string> LogLines => _log.Lines;
    /// <summary>
    /// The newest filtered line, or null while the filtered log is empty.
    /// </summary>
    public string? LatestLogLine => FilteredLog.Count > 0 ? FilteredLog[FilteredLog.Count - 1] : null;

    /// <summary>The owner's words for a run that stopped before it could finish.</summary>
    public string? StopNotice { get => _stopNotice; private set { if (SetProperty(ref _stopNotice, value)) { OnPropertyChanged(nameof(HasStopped)); OnPropertyChanged(nameof(ShowsWaitCopy)); OnPropertyChanged(nameof(ShowsRunActions)); OnPropertyChanged(nameof(ShowsLearningPane)); } } }
    /// <summary>
    /// Any non-null notice counts as stopped; ReportStopped refuses blank ones, and ClearForNewRun
    /// sets it back to null.
    /// </summary>
    public bool HasStopped => StopNotice is not null;

    /// <summary>The stopped screen's repair option; empty where there is none.</summary>
    public string StoppedRepairLabel => _stoppedToolsGap?.StopPageRepairLabel ?? string.Empty;

    public IRelayCommand StoppedRepairCommand => _stoppedRepairCommand;

    /// <summary>Whether the stopped screen leads with the repair of the gap the run stopped on.</summary>
    public bool ShowsStoppedRepairPrimary => HasStopped && _stoppedToolsGap is not null;

    /// <summary>The tools gap behind a failed run, or none when the failure was something else.</summary>
    public void SetStoppedToolsGap(NamedToolsGap? gap)
    {
        // Nothing is raised when the gap is unchanged; otherwise the repair label, its primary
        // flag and the command state follow it.
        if (!SetProperty(ref _stoppedToolsGap, gap)) return;
        OnPropertyChanged(nameof(ShowsStoppedRepairPrimary));
        OnPropertyChanged(nameof(StoppedRepairLabel));
        _stoppedRepairCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The stopped screen's own confirmation once a repair succeeds.</summary>
    public string? ToolsRepairedNote { get => _toolsRepairedNote; private set => SetProperty(ref _toolsRepairedNote, value); }

    /// <summary>Acts on a tools repair no matter where it started, when it is the gap this screen shows.</summary>
    public void NoteToolsRepaired(NamedToolsGap repaired)
    {
        // A repair counts only when kind, component and model artifact id all match the gap shown
        // here, the id compared ordinally; any other repair leaves this screen untouched.
        if (_stoppedToolsGap is not { } here || here.Kind != repaired.Kind || here.Component != repaired.Component
            || !string.Equals(here.ModelArtifactId, repaired.ModelArtifactId, StringComparison.Ordinal)) return;
        // The confirmation is set before the gap is cleared, so the stopped screen swaps its
        // repair button for the note in one refresh.
        ToolsRepairedNote = RepairedLine(here);
        SetStoppedToolsGap(null);
    }

    /// <summary>What was put right, in the owner's words.</summary>
    internal static string RepairedLine(NamedToolsGap gap)
    {
        // A missing model reads the same for every component; otherwise Photographs and Training
        // have their own words and every other component gets the render wording.
        if (gap.Kind == NamedToolsGapKind.MissingModel)
            return "The missing model is on this computer now. Train again when you are ready.";
        return gap.Component switch
        {
            RuntimeComponent.Backend => "The photograph tools are repaired. Train again when you are ready.",
            RuntimeComponent.Training => "The training tools are repaired. Train again when you are ready.",
            _ => "The render tools are repaired. Train again when you are ready."
        };
    }

    /// <summary>The record kept for a failure, with its reveal and copy controls.</summary>
    public TechnicalRecordNoticeViewModel Record { get; }

    /// <summary>Reports a run that stopped before finishing, in the owner's terms, and keeps the run's log as its record, with <paramref name="reason"/> as its own line when one is given.</summary>
    public void ReportStopped(string ownerMessage, string? reason = null)
    {
        // The owner's message becomes the stop notice at once, and an earlier repair confirmation
        // is dropped because it belonged to the previous stop.
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerMessage);
        StopNotice = ownerMessage;
        ToolsRepairedNote = null;
        // A blank reason is treated as none, and a real one is trimmed before it goes into the
        // record.
        var detail = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        // No record is written when there is neither a filtered log line nor a reason, leaving
        // Record.Path null. With a reason the record reads: the message, "Reason: " plus the
        // reason, a blank line, then the filtered log.
        Record.Path = FilteredLog.Count == 0 && detail is null
            ? null
            : _technicalRecord?.Write("run", detail is null
                ? [ownerMessage, string.Empty, .. FilteredLog]
                : [ownerMessage, "Reason: " + detail, string.Empty, .. FilteredLog]);
    }

    /// <summary>The number of log lines, with its word.</summary>
    public string LogCountText => FilteredLog.Count == 1
        ? "1 line" : string.Create(CultureInfo.InvariantCulture, $"{FilteredLog.Count} lines");

    public int CurrentEpoch
    {
        get => _currentEpoch;
        private set { if (SetProperty(ref _currentEpoch, value)) { OnPropertyChanged(nameof(EpochText)); OnPropertyChanged(nameof(HasEpoch)); } }
    }

    public int TotalEpochs
    {
        get => _totalEpochs;
        private set { if (SetProperty(ref _totalEpochs, value)) { OnPropertyChanged(nameof(EpochText)); OnPropertyChanged(nameof(HasEpoch)); OnPropertyChanged(nameof(CheckpointRows)); } }
    }

    /// <summary>
    /// An epoch of 0 means none reported yet and EpochText is null; with a total it reads "3 of
    /// 10", without one just "3".
    /// </summary>
    public bool HasEpoch => CurrentEpoch > 0;
    public string? EpochText => CurrentEpoch <= 0 ? null
        : TotalEpochs > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{CurrentEpoch} of {TotalEpochs}")
            : string.Create(CultureInfo.InvariantCulture, $"{CurrentEpoch}");

    public int CurrentStep
    {
        get => _currentStep;
        private set { if (SetProperty(ref _currentStep, value)) { OnPropertyChanged(nameof(StepText)); OnPropertyChanged(nameof(HasSteps)); } }
    }

    /// <summary>The trainer's own step count once it has said one; otherwise the planned count.</summary>
    public int TotalSteps => _liveTotalSteps > 0 ? _liveTotalSteps : _plannedTotalSteps;

    /// <summary>
    /// Steps show once either the total or the current step is known.
    /// </summary>
    public bool HasSteps => TotalSteps > 0 || CurrentStep > 0;
    public string? StepText
    {
        get
        {
            // Example: no step yet with a total of 1200 reads "— of 1,200"; step 300 reads "300 of
            // 1,200"; a step without a total reads "300". Grouping comes from the invariant
            // culture.
            var total = TotalSteps;
            if (total <= 0 && CurrentStep <= 0)
            {
                return null;
            }
            var step = CurrentStep <= 0 ? "—" : CurrentStep.ToString("N0", CultureInfo.InvariantCulture);
            return total > 0
                ? $"{step} of {total.ToString("N0", CultureInfo.InvariantCulture)}"
                : step;
        }
    }
    /// <summary>
    /// Rounded half away from zero, so 42.5 reads "43%"; 0 or below yields null, so nothing shows
    /// before training moves.
    /// </summary>
    public string? PercentText => _percent <= 0 ? null
        : string.Create(CultureInfo.InvariantCulture, $"{Math.Round(_percent, MidpointRounding.AwayFromZero)}%");
    public string? StageText { get => _stageText; private set => SetProperty(ref _stageText, value); }
    /// <summary>How much of the model is already on the machine while it is fetched.</summary>
    public string? ModelBytesText { get => _modelBytesText; private set { if (SetProperty(ref _modelBytesText, value)) OnPropertyChanged(nameof(HasModelBytes)); } }
    public bool HasModelBytes => ModelBytesText is not null;

    /// <summary>The run's saved version files.</summary>
    public IReadOnlyList<string> Checkpoints { get => _checkpoints; private set { if (SetProperty(ref _checkpoints, value)) { OnPropertyChanged(nameof(HasCheckpoints)); OnPropertyChanged(nameof(CheckpointCount)); OnPropertyChanged(nameof(CheckpointRows)); OnPropertyChanged(nameof(ComparisonProgressFraction)); NotifyHeadlineChanged(); } } }
    public bool HasCheckpoints => Checkpoints.Count > 0;

    /// <summary>The version the trainer recommends; null until there is one.</summary>
    public string? RecommendedCheckpoint
    {
        get => _recommendedCheckpoint;
        private set { if (SetProperty(ref _recommendedCheckpoint, value)) OnPropertyChanged(nameof(CheckpointRows)); }
    }

    /// <summary>Opens a version's folder.</summary>
    public IRelayCommand<PassageCheckpointRow>? ShowVersionFolderCommand => _showVersionFolderCommand;

    /// <summary>Whether opening a version's folder can work on this computer.</summary>
    public bool CanShowVersionFolders => _links is not null;

    private bool CanShowVersionFolder(PassageCheckpointRow? row)
    {
        // A row whose file name has no directory part, such as a bare file name, cannot be shown,
        // and neither can any row without a launcher.
        return _links is not null && row is not null
            && !string.IsNullOrEmpty(global::System.IO.Path.GetDirectoryName(row.FileName));
    }

    private void ShowVersionFolder(PassageCheckpointRow? row)
    {
        // Re-checked here because Execute can be called with a parameter its CanExecute never saw.
        if (!CanShowVersionFolder(row)) return;
        // The version's folder is opened, not the file itself.
        _links!.Open(new Uri(global::System.IO.Path.GetDirectoryName(row!.FileName)!));
    }

    /// <summary>Each saved version in order, with the recommended one marked.</summary>
    public IReadOnlyList<PassageCheckpointRow> CheckpointRows
    {
        get
        {
            // Rows are rebuilt on every read: ordered by first appearance, numbered from 1, the
            // recommended one matched by ordinal equality, and each given the epoch
            // PassageCheckpointRow.EpochOf reads from the file name against TotalEpochs.
            var ordered = TrainingProgress.OrderedPathsFromFirstSeen(Checkpoints);
            var rows = new List<PassageCheckpointRow>();
            rows.AddRange(ordered.Select((file, index) =>
                new PassageCheckpointRow(file, RecommendedCheckpoint is not null
                        && string.Equals(file, RecommendedCheckpoint, StringComparison.Ordinal),
                    index + 1, PassageCheckpointRow.EpochOf(file, TotalEpochs))));
            return rows;
        }
    }
    public int CheckpointCount => Checkpoints.Count;

    /// <summary>How far the guesses missed the photographs, one point per update.</summary>
    public IReadOnlyList<double> LossHistory { get => _lossHistory; private set { if (SetProperty(ref _lossHistory, value)) { OnPropertyChanged(nameof(LatestLossFigure)); OnPropertyChanged(nameof(LatestLossText)); OnPropertyChanged(nameof(HasLearning)); OnPropertyChanged(nameof(ShowsLearningPane)); OnPropertyChanged(nameof(BestSoFarFigure)); OnPropertyChanged(nameof(BestSoFarText)); OnPropertyChanged(nameof(HasBestSoFar)); } } }
    public bool HasLearning => LossHistory.Count > 0;

    /// <summary>The error graph stays after training ends, but not on the completion screen.</summary>
    public bool ShowsLearningPane => !ShowsCompletionState && (HasLearning || !HasStopped && !RunIsOver);

    /// <summary>Where each epoch began, as points of the line.</summary>
    public IReadOnlyList<int> EpochBoundaries
    {
        get => _epochBoundaries;
        private set { if (SetProperty(ref _epochBoundaries, value)) { OnPropertyChanged(nameof(HasEpochBoundaries)); OnPropertyChanged(nameof(BestSoFarFigure)); OnPropertyChanged(nameof(BestSoFarText)); OnPropertyChanged(nameof(HasBestSoFar)); } }
    }
    public bool HasEpochBoundaries => EpochBoundaries.Count > 0;
    /// <summary>
    /// The newest loss in LossFigureFormat: 0.123456 reads "0.1235", and an empty history gives
    /// null.
    /// </summary>
    public string? LatestLossFigure => LossHistory.Count > 0 ? LossHistory[LossHistory.Count - 1].ToString(LossFigureFormat, CultureInfo.InvariantCulture) : null;
    public string? LatestLossText => LatestLossFigure is { } figure ? $"error {figure}" : null;

    /// <summary>
    /// Computed by LossCurve from the history and the epoch boundaries, which is why both setters
    /// raise it; null when it finds no figure.
    /// </summary>
    public string? BestSoFarFigure => Views.LossCurve.BestSoFarFigure(LossHistory, EpochBoundaries);
    public string? BestSoFarText => BestSoFarFigure is { } figure ? $"best so far, error {figure}" : null;
    public bool HasBestSoFar => BestSoFarFigure is not null;

    /// <summary>When training is expected to end; null before there is an estimate for a local run.</summary>
    public string? ArrivalText
    {
        get
        {
            // An owner's pause shows a dash instead of a time.
            if (IsUserPaused) return "—";
            // With no estimate a rented run says "not yet known" while a local run shows nothing.
            if (FirstLightArrival is not { } at) return RunsOnARentedGpu ? "not yet known" : null;
            // An estimate already passed reads "re-timing…" until a newer one arrives.
            return at <= _clock.GetUtcNow() ? "re-timing…" : FormatArrival(at);
        }
    }

    /// <summary>Hidden once the run has settled: stopped, completed, or failed.</summary>
    public bool ShowsEta => !_runSettled;

    /// <summary>The time left until the expected end, measured from now.</summary>
    public string? RemainingText
    {
        get
        {
            if (IsUserPaused) return "paused";
            if (FirstLightArrival is not { } at) return RunsOnARentedGpu ? "not yet known" : null;
            // Measured against the clock on each read, so the ticker's refresh makes it count down
            // without a new report.
            var left = at - _clock.GetUtcNow();
            if (left <= TimeSpan.Zero)
            {
                return "re-timing…";
            }
            if (left < TimeSpan.FromMinutes(1))
            {
                return "under a minute";
            }
            if (left < TimeSpan.FromHours(1))
            {
                // Under an hour rounds to whole minutes, half away from zero: 44.5 minutes reads
                // "45 min".
                var m = (int)Math.Round(left.TotalMinutes, MidpointRounding.AwayFromZero);
                return string.Create(CultureInfo.InvariantCulture, $"{m} min");
            }
            // Whole hours are truncated and the remainder rounded; 1 h 59.7 min rounds the minutes
            // to 60, which rolls over to "2 h 0 min".
            var h = (int)left.TotalHours;
            var mins = (int)Math.Round(left.Subtract(TimeSpan.FromHours(h)).TotalMinutes,
                MidpointRounding.AwayFromZero);
            if (mins == 60) { h++; mins = 0; }
            return string.Create(CultureInfo.InvariantCulture, $"{h} h {mins} min");
        }
    }

    /// <summary>What the wait screen says alongside the progress.</summary>
    public string WaitCopy
    {
        get
        {
            // Between training's end and the crown, the copy follows the after-training pictures:
            // a failed first scene, a ready first look when no count was reported, or a ready
            // comparison; before they finish, one saved version means the single first-look
            // picture.
            if (AwaitingCeremonyContinue && !CrownStanding)
            {
                if (_firstLookPrepComplete)
                {
                    if (ShowsFirstSceneFailure) return "The first scene could not be rendered.";
                    if (_comparisonPictureTotal <= 0) return FirstLookReadyCopy;
                    return ComparisonReadyCopy;
                }
                return SavedVersionCount == 1 ? MakingFirstLookCopy : MakingComparisonCopy;
            }

            // Otherwise a run that is over reads as stopped and anything else as still training.
            return RunIsOver && !CrownStanding ? StoppedCopy : TrainingWaitCopy;
        }
    }

    public IRelayCommand CancelCommand => _cancelCommand;
    /// <summary>Asks before training is ended; Stop training confirms, Keep training declines.</summary>
    public IRelayCommand AskToStopTrainingCommand => _askToStopTrainingCommand;
    public IRelayCommand ResumeCommand => _resumeCommand;

    /// <summary>Pauses the run so the owner can have the machine back.</summary>
    public IRelayCommand PauseCommand => _pauseCommand;

    /// <summary>Wakes the same run the owner paused.</summary>
    public IRelayCommand ResumeTrainingCommand => _resumeTrainingCommand;

    /// <summary>True once the run has ended, for any reason.</summary>
    public bool RunIsOver
    {
        get => _runIsOver;
        private set
        {
            // Ending the run changes the command set, the wait copy, the learning pane and the
            // no-card-free notice, which hides once the run is over.
            if (SetProperty(ref _runIsOver, value))
            {
                NotifyCommandStates();
                OnPropertyChanged(nameof(WaitCopy));
                OnPropertyChanged(nameof(ShowsLearningPane));
                NotifyNoCardFreeChanged();
            }
        }
    }

    /// <summary>True once training has ended and nothing else takes its place, so Train again is offered.</summary>
    public bool CanTrainAgain => RunIsOver && !CrownStanding && !AwaitingCeremonyContinue && !IsPaused && !IsUserPaused && !IsStopping && !_entitlementBlock;

    /// <summary>True once the crown has taken this window over.</summary>
    public bool CrownStanding
    {
        get => _crownStanding;
        private set { if (SetProperty(ref _crownStanding, value)) { NotifyCommandStates(); OnPropertyChanged(nameof(WaitCopy)); } }
    }

    /// <summary>The crown has taken over this window.</summary>
    public void CrownTookOver()
    {
        // Clearing the awaiting flag hides the completion state before the crown is marked
        // standing; with no first look to follow, the local sampler is stopped.
        AwaitingCeremonyContinue = false;
        CrownStanding = true;
        _firstLookFollows = false;
        Machine?.Stop();
    }

    /// <summary>The first look will not follow after all: stops the sampler it kept running.</summary>
    public void AbandonFirstLook()
    {
        _firstLookFollows = false;
        Machine?.Stop();
    }

    /// <summary>True once training has finished and until the ceremony takes over.</summary>
    public bool AwaitingCeremonyContinue
    {
        get => _awaitingCeremonyContinue;
        private set
        {
            // Entering or leaving the completion state touches the comparison progress, the
            // continue button and the headline texts, so all are raised here.
            if (SetProperty(ref _awaitingCeremonyContinue, value))
            {
                NotifyCommandStates();
                OnPropertyChanged(nameof(ShowsCompletionState));
                OnPropertyChanged(nameof(ShowsLearningPane));
                OnPropertyChanged(nameof(ShowsWaitCopy));
                OnPropertyChanged(nameof(PrepCopy));
                OnPropertyChanged(nameof(ShowsComparisonProgress));
                OnPropertyChanged(nameof(ComparisonProgressIndeterminate));
                OnPropertyChanged(nameof(ComparisonProgressFraction));
                OnPropertyChanged(nameof(ComparisonProgressPercent));
                OnPropertyChanged(nameof(CanContinueToCeremony));
                OnPropertyChanged(nameof(ShowsContinue));
                OnPropertyChanged(nameof(WaitCopy));
            }
        }
    }

    /// <summary>
    /// The completion screen is shown exactly while the ceremony is awaited.
    /// </summary>
    public bool ShowsCompletionState => AwaitingCeremonyContinue;
    /// <summary>
    /// Inside the completion state the first-scene failure notice comes first, then the singular
    /// wording for one saved version; outside it there is no prep copy.
    /// </summary>
    public string? PrepCopy => AwaitingCeremonyContinue
        ? ShowsFirstSceneFailure ? _firstSceneFailure!.Notice
        : SavedVersionCount == 1 ? OneVersionCompletedCopy : CompletedCopy
        : null;

    /// <summary>
    /// Counted from the ordered list CheckpointRows is built from, rather than from
    /// Checkpoints.Count.
    /// </summary>
    private int SavedVersionCount => TrainingProgress.OrderedPathsFromFirstSeen(Checkpoints).Count;

    /// <summary>Visible while the pictures after training are being made.</summary>
    public bool ShowsComparisonProgress => AwaitingCeremonyContinue && !_firstLookPrepComplete;

    /// <summary>Indeterminate until the picture stream has reported a first count.</summary>
    public bool ComparisonProgressIndeterminate =>
        ShowsComparisonProgress && (_comparisonPictureTotal <= 0 || _comparisonPictureCurrent <= 0);

    public string? ComparisonProgressFraction
    {
        get
        {
            if (!ShowsComparisonProgress) return null;
            // The detailed fraction needs a count, a current picture, an expression and a version
            // label; picture 3 of 20 reads "Picture 3 of 20." followed by the expression and the
            // version label.
            if (_comparisonPictureTotal > 0 && _comparisonPictureCurrent > 0
                && !string.IsNullOrWhiteSpace(_comparisonPictureExpression)
                && !string.IsNullOrWhiteSpace(_comparisonPictureVersionLabel))
            {
                return string.Create(CultureInfo.InvariantCulture,
                    $"Picture {_comparisonPictureCurrent} of {_comparisonPictureTotal}. {_comparisonPictureExpression}, {_comparisonPictureVersionLabel}.");
            }

            // Before that it falls back to fixed copy: "One picture." for a single saved version,
            // otherwise the opening "Picture 1 of 20."
            return SavedVersionCount == 1 ? OnePictureProgressCopy : ComparisonProgressCopy;
        }
    }
    /// <summary>
    /// Zero until both figures are known; picture 5 of 20 gives 25.
    /// </summary>
    public double ComparisonProgressPercent => _comparisonPictureTotal <= 0 || _comparisonPictureCurrent <= 0
        ? 0
        : (double)_comparisonPictureCurrent / _comparisonPictureTotal * 100.0;

    public void ReportComparisonProgress(int current, int total, string expression, string version)
    {
        // The values are taken as given, without checks; every derived property below reads them
        // on demand.
        _comparisonPictureCurrent = current;
        _comparisonPictureTotal = total;
        _comparisonPictureExpression = expression;
        _comparisonPictureVersionLabel = version;
        OnPropertyChanged(nameof(ComparisonProgressIndeterminate));
        OnPropertyChanged(nameof(ComparisonProgressFraction));
        OnPropertyChanged(nameof(ComparisonProgressPercent));
        OnPropertyChanged(nameof(WaitCopy));
        OnPropertyChanged(nameof(IsComparisonReady));
        OnPropertyChanged(nameof(ContinueText));
    }

    /// <summary>Clears the per-picture progress for a fresh round.</summary>
    public void ResetComparisonProgress()
    {
        _comparisonPictureCurrent = 0;
        _comparisonPictureTotal = 0;
        _comparisonPictureExpression = null;
        _comparisonPictureVersionLabel = null;
        OnPropertyChanged(nameof(ComparisonProgressIndeterminate));
        OnPropertyChanged(nameof(ComparisonProgressFraction));
        OnPropertyChanged(nameof(ComparisonProgressPercent));
        OnPropertyChanged(nameof(WaitCopy));
        OnPropertyChanged(nameof(IsComparisonReady));
        OnPropertyChanged(nameof(ContinueText));
    }

    /// <summary>
    /// Continue needs both: training finished and the after-training pictures done or failed.
    /// </summary>
    public bool CanContinueToCeremony => AwaitingCeremonyContinue && _firstLookPrepComplete;

    /// <summary>True once the comparison pictures are made.</summary>
    public bool IsComparisonReady => CanContinueToCeremony && _comparisonPictureTotal > 0;

    public bool ShowsContinue => CanContinueToCeremony;
    /// <summary>
    /// The comparison label wins once the stream has reported a count; otherwise a first-scene
    /// failure says Continue, one saved version says See your first look, and anything else the
    /// comparison label.
    /// </summary>
    public string ContinueText => IsComparisonReady ? ContinueLabel
        : ShowsFirstSceneFailure ? ContinueOnLabel
        : SavedVersionCount == 1 ? SeeFirstLookLabel
        : ContinueLabel;

    /// <summary>Continue is primary unless the first scene failed.</summary>
    public bool ContinueIsPrimary => !ShowsFirstSceneFailure;

    /// <summary>True once the first scene has failed, while the crown can still open.</summary>
    public bool ShowsFirstSceneFailure => AwaitingCeremonyContinue && _firstLookPrepComplete && _firstSceneFailure is not null;

    /// <summary>The failure's remedy: a download, the settings' own label, or Open Settings; null without a failure.</summary>
    public string? FirstSceneRemedyLabel => _firstSceneFailure is { } failure
        ? failure.Gap is { OffersDownload: true } ? "Download"
            : failure.Gap is { OffersSettings: true } g ? g.SettingsLabel : "Open Settings"
        : null;

    /// <summary>The failure's remedy is offered only while it can act.</summary>
    public bool ShowsFirstSceneRemedy => ShowsFirstSceneFailure
        && (!RemedyIsDownload || ModelPrefetch.ShowsDownloadButton);

    /// <summary>The failure's remedy, whichever kind it is; see <see cref="FirstSceneRemedyLabel"/>.</summary>
    public IRelayCommand FirstSceneRemedyCommand => _firstSceneRemedyCommand;
    /// <summary>
    /// Assigned in the constructor with the other commands; declared here beside the remedy
    /// properties that decide its label and state.
    /// </summary>
    private readonly RelayCommand _firstSceneRemedyCommand;

    /// <summary>The model card's own download stands aside once the failure carries the same remedy.</summary>
    public bool ShowsPrefetchDownload => ModelPrefetch.ShowsDownloadButton && !ShowsFirstSceneRemedy;

    /// <summary>The model row's lead stands aside once the failure says the same thing.</summary>
    public bool ShowsModelRowLead => ModelPrefetch.HasLeadText && !ShowsFirstSceneFailure;

    /// <summary>
    /// True when the failure's gap offers a download, which routes the remedy to
    /// RenderDownloadRequested instead of RenderSettingsRequested.
    /// </summary>
    private bool RemedyIsDownload => _firstSceneFailure?.Gap is { OffersDownload: true };

    private void RequestFirstSceneRemedy()
    {
        // A download remedy is offered only while the prefetch card still shows its download
        // button; this re-check guards an Execute that arrives after that button went.
        if (!ShowsFirstSceneRemedy) return;
        if (RemedyIsDownload) RenderDownloadRequested?.Invoke(this, EventArgs.Empty);
        else RenderSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyHeadlineChanged()
    {
        // Raised together because each of these reads the first-scene failure, the saved version
        // count or the prefetch download button.
        OnPropertyChanged(nameof(WaitCopy));
        OnPropertyChanged(nameof(PrepCopy));
        OnPropertyChanged(nameof(ShowsFirstSceneFailure));
        OnPropertyChanged(nameof(FirstSceneRemedyLabel));
        OnPropertyChanged(nameof(ShowsFirstSceneRemedy));
        OnPropertyChanged(nameof(ShowsPrefetchDownload));
        OnPropertyChanged(nameof(ShowsModelRowLead));
        OnPropertyChanged(nameof(ContinueText));
        OnPropertyChanged(nameof(ContinueIsPrimary));
        _firstSceneRemedyCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// The wait copy hides behind every other state the panel can show: stopped, completion, no
    /// card free, or either kind of pause.
    /// </summary>
    public bool ShowsWaitCopy => !HasStopped && !ShowsCompletionState && !ShowsNoCardFree && !IsPaused && !IsUserPaused;

    /// <summary>Opens the ceremony once training has finished.</summary>
    public IRelayCommand ContinueToCeremonyCommand => _continueToCeremonyCommand;

    public void BeginAwaitingCeremonyContinue()
    {
        // The awaiting flag is set first and the prep state reset after it, so the notifications
        // below describe a fresh completion state with no failure.
        AwaitingCeremonyContinue = true;
        _firstLookPrepComplete = false;
        _firstSceneFailure = null;
        // The first look is now expected, so RunEnded and a terminal report leave the local
        // sampler running for the pictures.
        _firstLookFollows = true;
        StartSamplingUnlessRented();
        ResetComparisonProgress();
        OnPropertyChanged(nameof(WaitCopy));
        OnPropertyChanged(nameof(PrepCopy));
        OnPropertyChanged(nameof(ShowsComparisonProgress));
        OnPropertyChanged(nameof(ComparisonProgressIndeterminate));
        OnPropertyChanged(nameof(ComparisonProgressFraction));
        OnPropertyChanged(nameof(ComparisonProgressPercent));
        OnPropertyChanged(nameof(CanContinueToCeremony));
        OnPropertyChanged(nameof(IsComparisonReady));
        OnPropertyChanged(nameof(ShowsContinue));
        NotifyHeadlineChanged();
        _continueToCeremonyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The pictures after training are done (or failed), so Continue is offered.</summary>
    public void CompleteFirstLookPrep(FirstSceneFailure? failure = null)
    {
        // Only the first call counts; a later one, even with a different failure, is ignored until
        // BeginAwaitingCeremonyContinue or ClearForNewRun resets the flag.
        if (_firstLookPrepComplete) return;
        _firstLookPrepComplete = true;
        _firstSceneFailure = failure;
        _firstLookFollows = false;
        // The pictures are done, so the local sampler has nothing left to watch.
        Machine?.Stop();
        OnPropertyChanged(nameof(WaitCopy));
        OnPropertyChanged(nameof(PrepCopy));
        OnPropertyChanged(nameof(ShowsComparisonProgress));
        OnPropertyChanged(nameof(ComparisonProgressIndeterminate));
        OnPropertyChanged(nameof(ComparisonProgressFraction));
        OnPropertyChanged(nameof(ComparisonProgressPercent));
        OnPropertyChanged(nameof(CanContinueToCeremony));
        OnPropertyChanged(nameof(IsComparisonReady));
        OnPropertyChanged(nameof(ShowsContinue));
        NotifyHeadlineChanged();
        _continueToCeremonyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Starts a new run with the photographs and settings as they are now.</summary>
    public IRelayCommand TrainAgainCommand => _trainAgainCommand;

    /// <summary>Opens the subscription page.</summary>
    public IRelayCommand? ShowPassCommand => _entitlements?.ShowPass;

    /// <summary>True while a blocked run is the subscription's doing.</summary>
    public bool ShowsPassRemedy => _entitlementBlock && ShowPassCommand is not null;

    public IRelayCommand GoToPhotographsCommand => _goToPhotographsCommand;

    /// <summary>True while blocked and the Photographs step can be reached.</summary>
    public bool ShowsPhotographsEscape => IsBlocked && _photographs is not null;

    /// <summary>Hooks the link to the Photographs surface.</summary>
    public void AttachPhotographs(IPhotographsSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _photographs = surface;
        // The command and the escape link both read the surface, so both are refreshed once it is
        // attached.
        _goToPhotographsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowsPhotographsEscape));
    }

    public IRelayCommand OpenCloudGpuCommand => _openCloudGpuCommand;

    /// <summary>True while the block names Cloud GPU and that surface is wired.</summary>
    public bool ShowsCloudGpuLink => IsBlocked && _cloudGpuBlock && _cloudGpu is not null;

    public void AttachCloudGpu(ICloudGpuSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // Attaching Cloud GPU enables its command and can reveal both the block's link and the
        // no-card-free link.
        _cloudGpu = surface;
        _openCloudGpuCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowsCloudGpuLink));
        OnPropertyChanged(nameof(ShowsNoCardFreeLink));
    }

    /// <summary>True while a run can still be stopped from this screen.</summary>
    public bool ShowsRunActions => !HasStopped && !RunIsOver && !_notFollowed;

    /// <summary>A run was sent and is under way.</summary>
    public void RunUnderWay()
    {
        // A new run clears the leftover unheard-stop and not-followed marks before it is reported
        // as not over.
        _stopEndedUnheard = false;
        _notFollowed = false;
        RunIsOver = false;
        // The local sampler starts unless the run is on a rented card, which this machine cannot
        // measure.
        StartSamplingUnlessRented();
    }

    /// <summary>A run is under way, but this screen no longer follows it.</summary>
    public void RunNotFollowed()
    {
        // The screen stops following without ending the run: the mail wait settles on whatever job
        // is recorded now, the sampler stops, and the stop and pause buttons go.
        _notFollowed = true;
        SettleTrainingWait();
        Machine?.Stop();
        NotifyCommandStates();
    }

    /// <summary>Counts resume presses so an older press cannot clear a newer busy state.</summary>
    public int ResumePress => _resumePress;

    /// <summary>Ends the given press's busy state.</summary>
    public void EndResume(int press)
    {
        // Example: presses 1 and 2 both in flight; EndResume(1) is ignored and only EndResume(2)
        // re-enables Resume.
        if (_resumeAsked && press == ResumePress)
        {
            _resumeAsked = false;
            NotifyCommandStates();
        }
    }

    /// <summary>Keeps a record of a failed resume with the machine's own detail.</summary>
    public void KeepFaultRecord(string ownerMessage, IReadOnlyList<string> machineDetail)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerMessage);
        ArgumentNullException.ThrowIfNull(machineDetail);
        // The record reads the owner's message, a blank line, then the machine's detail; without a
        // record keeper Record.Path becomes null.
        Record.Path = _technicalRecord?.Write("resume", [ownerMessage, string.Empty, .. machineDetail]);
    }

    /// <summary>The run has ended.</summary>
    public void RunEnded()
    {
        _notFollowed = false;
        RunIsOver = true;
        // The sampler keeps running when the first look follows, since the after-training pictures
        // still use the machine.
        if (!_firstLookFollows) Machine?.Stop();
    }

    /// <summary>The run's own pre-flight estimate and step count; 0 offers nothing and changes nothing.</summary>
    public void SetPlan(int estimatedMinutes, int totalSteps)
    {
        // Non-positive figures are ignored, so each half of the plan can be given on its own.
        if (estimatedMinutes > 0)
        {
            _localPlanMinutes = estimatedMinutes;
            // Example: 90 minutes set at 10:00 gives an arrival of 11:30, shown only for a local
            // run and only while no other estimate is shown.
            _localPlanArrival = _clock.GetUtcNow().AddMinutes(estimatedMinutes);
            if (!RunsOnARentedGpu) PresentTheLocalPlan();
        }

        if (totalSteps > 0)
        {
            // A planned step count also lets a rented card's table time the finish, so the
            // estimate is retried.
            _plannedTotalSteps = totalSteps;
            OnPropertyChanged(nameof(TotalSteps));
            OnPropertyChanged(nameof(StepText));
            OnPropertyChanged(nameof(HasSteps));
            EstimateFromTheAssignedCard();
        }
    }

    /// <summary>
    /// Folds one progress report into the screen. Activity takes the report first, rented facts
    /// come before rented readings so the card kind is current, and the log and figures are applied
    /// before the terminal, pause and error checks at the end.
    /// </summary>
    public void Apply(JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        Activity.Apply(progress);
        ApplyRentedFacts(progress);
        ApplyRentedReadings(progress);
        // Only lines new to the accumulator come back; step-progress redraws stay in LogLines but
        // are left out of FilteredLog.
        var added = _log.Append(progress.LogLines);
        if (added.Count > 0)
        {
            OnPropertyChanged(nameof(LogLines));
            foreach (var line in added)
            {
                if (!IsStepSpam(line))
                {
                    FilteredLog.Add(line);
                }
            }
            // FilteredLog is capped at its newest 1000 lines by dropping from the front.
            while (FilteredLog.Count > 1000)
            {
                FilteredLog.RemoveAt(0);
            }
            OnPropertyChanged(nameof(LogCountText));
            OnPropertyChanged(nameof(LatestLogLine));
        }
        // These four are replaced from every report; each setter raises only when the value or
        // list reference changes.
        Checkpoints = progress.Checkpoints;
        RecommendedCheckpoint = progress.RecommendedCheckpoint;
        LossHistory = progress.LossHistory;
        EpochBoundaries = progress.EpochBoundaries;
        // The percent moves only on a real change and is clamped to 0..100, so a report of 104
        // reads "100%".
        if (Math.Abs(progress.Percent - _percent) > double.Epsilon)
        {
            _percent = Math.Clamp(progress.Percent, 0, 100);
            OnPropertyChanged(nameof(PercentText));
        }
        // A named trainer phase wins; otherwise the rented readout's own stage wording is used.
        StageText = FormatStage(progress) ?? RentedStageText();
        ModelBytesText = FormatModelBytes(progress);
        // Step, epoch and their totals only move on positive values, so a report that omits them
        // keeps the last known figures.
        if (progress.Step > 0) CurrentStep = progress.Step;
        if (progress.TotalSteps > 0 && progress.TotalSteps != _liveTotalSteps)
        {
            _liveTotalSteps = progress.TotalSteps;
            OnPropertyChanged(nameof(TotalSteps));
            OnPropertyChanged(nameof(StepText));
            OnPropertyChanged(nameof(HasSteps));
        }
        if (progress.Epoch > 0) CurrentEpoch = progress.Epoch;
        if (progress.TotalEpochs > 0) TotalEpochs = progress.TotalEpochs;
        // A trainer ETA is the strongest estimate and replaces any other: 600 seconds reported at
        // 14:00 sets the arrival to 14:10.
        if (progress.EtaSeconds is > 0 and var seconds)
        {
            _arrivalSource = ArrivalSource.Trainer;
            FirstLightArrival = _clock.GetUtcNow().AddSeconds(seconds);
        }
        else
        {
            // Without an ETA the remaining text is still re-read, since time has passed since the
            // last report.
            OnPropertyChanged(nameof(RemainingText));
        }
        // The stream's pause flag confirms the owner's pause; the pause is cleared only when an
        // earlier report had set it.
        if (progress.Paused) { _streamSaidPaused = true; ConfirmUserPause(); }
        else if (_streamSaidPaused) { _streamSaidPaused = false; ClearUserPause(); }
        // A terminal report ends any stopping state, stops the countdown and hides the ETA once.
        if (progress.Done || progress.Cancelled || progress.Error is not null)
        {
            IsStopping = false;
            // The first look follows only a clean finish: done, not cancelled and without an
            // error; otherwise the sampler stops now.
            _firstLookFollows = progress.Done && !progress.Cancelled && progress.Error is null;
            if (!_firstLookFollows) Machine?.Stop();
            _remainingTicker?.Dispose();
            _remainingTicker = null;
            if (!_runSettled) { _runSettled = true; OnPropertyChanged(nameof(ShowsEta)); }
        }
        else if (Activity.IsBusy)
        {
            // A busy, non-terminal report starts local sampling; Start is called again on every
            // such report.
            StartSamplingUnlessRented();
        }
        // A credit hold sets both pause flags and uses the report's message as the reason shown in
        // the bottom bar.
        if (progress.CreditPaused)
        {
            IsCreditPaused = true;
            IsPaused = true;
            PauseReason = progress.Message;
        }
        var error = progress.Error;
        if (error is not null)
        {
            RawError = error;
            // An out-of-memory error is held as a rule pause with its own reason, so the owner is
            // offered Resume; RawError keeps the worker's own wording for the record.
            if (PassageError.IsOutOfMemory(error))
            {
                IsPaused = true;
                PauseReason = "Training paused. Your GPU ran out of memory, usually another program asking for it mid-run. " +
                              "Nothing is lost: every hour completed is saved. Close what you can spare, then choose Resume.";
            }
        }
        NotifyCommandStates();
    }

    public void ClearPause()
    {
        // Both rule-pause flags, the reason and the raw error are cleared together, and any resume
        // press in flight is ended.
        _resumeAsked = false;
        IsPaused = false;
        IsCreditPaused = false;
        PauseReason = null;
        RawError = null;
        // Resuming returns the clock to estimating
        if (_runSettled) { _runSettled = false; OnPropertyChanged(nameof(ShowsEta)); }
    }

    /// <summary>Resume refused because the balance is still short; the hold stays, with the shortfall.</summary>
    public void ReportCreditResumeStillShort(decimal availableUsd, decimal shortfallUsd)
    {
        // The still-short wording is built from the shortfall and the available balance, in the
        // argument order StillShort takes.
        IsCreditPaused = true;
        IsPaused = true;
        PauseReason = Calletec.Infrastructure.RunPod.Billing.RentedCreditPauseCopy
            .StillShort(shortfallUsd, availableUsd);
        NotifyCommandStates();
    }

    /// <summary>Resume refused; the hold stays, with the given notice.</summary>
    public void ReportCreditResumeRefused(string notice)
    {
        IsCreditPaused = true;
        IsPaused = true;
        PauseReason = notice;
        NotifyCommandStates();
    }

    /// <summary>The worker has confirmed the owner's pause.</summary>
    public void ConfirmUserPause()
    {
        PauseFailureNotice = null;
        IsUserPaused = true;
    }

    /// <summary>Drops the owner's pause once the run is going again.</summary>
    public void ClearUserPause()
    {
        // Ending the wake first re-enables the wake button, before the pause flag drops.
        EndWake();
        PauseFailureNotice = null;
        IsUserPaused = false;
        OnPropertyChanged(nameof(RemainingText));
    }

    /// <summary>The pause could not reach the run: training continues.</summary>
    public void ReportPauseFailure()
    {
        // The pause was shown before the worker confirmed it, so a failure takes it back and says
        // why.
        IsUserPaused = false;
        PauseFailureNotice = "Calletec could not pause the run. Training continues.";
    }

    /// <summary>The wake could not reach the run: it stays paused.</summary>
    public void ReportResumeFailure()
    {
        EndWake();
        // Nothing to report if the run is no longer paused by the owner.
        if (!IsUserPaused) return;
        IsUserPaused = true;
        PauseFailureNotice = "Calletec could not wake the run. It stays paused; nothing is lost.";
    }

    /// <summary>Shows why the run cannot start, with the machine's own account kept as a record.</summary>
    /// <param name="reasonTip">What the start-fault sentence's disclosure reveals.</param>
    public void Block(string reason, string? stopLabel = null, IReadOnlyList<string>? machineDetail = null,
        bool entitlementBlock = false, bool cloudGpuLink = false,
        BlockOverride? overrideOffer = null,
        PassageAsk? stopAsk = null, PassageAsk? overrideAsk = null,
        string? reasonTip = null)
    {
        // Every flag and offer is replaced before StartFault is set, so the notifications
        // StartFault raises read the new block rather than the last one.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        _entitlementBlock = entitlementBlock;
        _cloudGpuBlock = cloudGpuLink;
        _override = overrideOffer;
        // A question without an override offer, or a stop question without a stop label, is
        // dropped.
        _overrideAsk = overrideOffer is null ? null : overrideAsk;
        _blockingWorkerStopAsk = stopLabel is null ? null : stopAsk;
        // A new block ends any override that was under way.
        IsOverriding = false;
        StartFaultTip = string.IsNullOrWhiteSpace(reasonTip) ? null : reasonTip;
        StartFault = reason;
        OnPropertyChanged(nameof(ShowsCloudGpuLink));
        NotifyOverrideChanged();
        BlockingWorkerStopLabel = stopLabel;
        BlockingWorkerStopFailure = null;
        // The previous block's lines and record are taken back first, so repeated blocks do not
        // pile up detail in the log.
        TakeBackBlockDetail();
        // Machine detail goes both to the visible log and to a start record: the reason, a blank
        // line, then each detail line.
        if (machineDetail is { Count: > 0 })
        {
            foreach (var line in machineDetail)
            {
                FilteredLog.Add(line);
                _blockDetailLines++;
            }

            Record.Path = _technicalRecord?.Write("start", [reason, string.Empty, .. machineDetail]);
            _blockWroteRecord = Record.Path is not null;
        }

        NotifyLogChanged();
    }

    /// <summary>The run can start again: nothing is in the way.</summary>
    public void ClearBlock()
    {
        _entitlementBlock = false;
        _cloudGpuBlock = false;
        StartFault = null;
        StartFaultTip = null;
        OnPropertyChanged(nameof(ShowsCloudGpuLink));
        NotifyOverrideChanged();
        BlockingWorkerStopLabel = null;
        BlockingWorkerStopFailure = null;
        // Any blocking-worker stop still under way is treated as over once nothing blocks the run.
        IsStoppingBlockingWorker = false;
        TakeBackBlockDetail();
        NotifyLogChanged();
    }

    /// <summary>Clears the override choice without clearing the blocked state.</summary>
    public void ClearOverride()
    {
        _override = null;
        _overrideAsk = null;
        IsOverriding = false;
        NotifyOverrideChanged();
    }

    /// <summary>Takes back the lines and record the latest block added, counted from the log's end.</summary>
    private void TakeBackBlockDetail()
    {
        // Lines are removed from the log's end, so this relies on the block's lines still being
        // the last ones appended.
        while (_blockDetailLines > 0 && FilteredLog.Count > 0)
        {
            FilteredLog.RemoveAt(FilteredLog.Count - 1);
            _blockDetailLines--;
        }

        // The count is zeroed even when the log ran out before it did.
        _blockDetailLines = 0;
        // Only a record this block wrote is cleared.
        if (_blockWroteRecord)
        {
            Record.Clear();
            _blockWroteRecord = false;
        }
    }

    private void NotifyLogChanged()
    {
        OnPropertyChanged(nameof(LogCountText));
        OnPropertyChanged(nameof(LatestLogLine));
    }

    /// <summary>Keeps the block and lets the owner try the same stop again.</summary>
    public void ReportBlockingWorkerStopFailure(string notice)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(notice);
        IsStoppingBlockingWorker = false;
        BlockingWorkerStopFailure = notice;
    }

    /// <summary>Resets the activity left over from an earlier fetch before training reports.</summary>
    public void ClearStaleActivity()
    {
        // The percent is zeroed too, so an earlier fetch's figure does not read as training
        // progress.
        Activity.Reset();
        if (_percent > 0) { _percent = 0; OnPropertyChanged(nameof(PercentText)); }
    }

    /// <summary>Starts the activity for this run.</summary>
    public void BeginActivityForRun()
    {
        // The mail baseline is taken before the activity begins, so the job recorded before this
        // run is not mistaken for this run's.
        MarkTrainingBegan();
        Activity.Begin(RunActivityCopy);
    }

    /// <summary>Clears everything the previous run left on this screen.</summary>
    public void ClearForNewRun()
    {
        // The ceremony's hold on the ledger is released first, so the refreshes below start from
        // an idle ledger.
        KeepEffortAliveForCeremony(false);
        Activity.Reset();
        ModelPrefetch.Reset();
        SetRenderSetupGap(null);
        Machine?.Stop();
        // The rented readout is cleared here, so the next run starts with no card, stage or data
        // centre from this one.
        ClearRentedRun();
        _log.Reset();
        FilteredLog.Clear();
        OnPropertyChanged(nameof(LogLines));
        OnPropertyChanged(nameof(LogCountText));
        OnPropertyChanged(nameof(LatestLogLine));
        Checkpoints = [];
        RecommendedCheckpoint = null;
        LossHistory = [];
        EpochBoundaries = [];
        CurrentStep = 0;
        CurrentEpoch = 0;
        TotalEpochs = 0;
        StageText = null;
        ModelBytesText = null;
        PauseFailureNotice = null;
        _stopEndedUnheard = false;
        IsStopping = false;
        _ownerAskedToStop = false;
        _wakeAsked = false;
        IsUserPaused = false;
        StopNotice = null;
        SetStoppedToolsGap(null);
        ToolsRepairedNote = null;
        RunIsOver = false;
        CrownStanding = false;
        AwaitingCeremonyContinue = false;
        _firstLookPrepComplete = false;
        _firstLookFollows = false;
        _firstSceneFailure = null;
        ResetComparisonProgress();
        NotifyHeadlineChanged();
        Record.Clear();
        // ClearPause, ClearBlock and ClearOverride run after the record is cleared; ClearBlock
        // only clears a record its own block wrote.
        ClearPause();
        ClearBlock();
        ClearOverride();
        _percent = 0;
        _liveTotalSteps = 0;
        _plannedTotalSteps = 0;
        _localPlanMinutes = 0;
        _localPlanArrival = null;
        // The arrival source resets before FirstLightArrival is cleared, so the next estimate from
        // any source is accepted.
        _arrivalSource = ArrivalSource.None;
        _streamSaidPaused = false;
        FirstLightArrival = null;
        OnPropertyChanged(nameof(PercentText));
        OnPropertyChanged(nameof(TotalSteps));
        OnPropertyChanged(nameof(StepText));
        OnPropertyChanged(nameof(HasSteps));
        // Tiles are cleared last; ClearRunTiles ends in a RefreshRun that sees the fully reset
        // state.
        ClearRunTiles();
        NotifyCommandStates();
    }

    /// <summary>Recomputes the time-dependent texts, so the remaining time counts down between reports.</summary>
    public void RefreshRemaining()
    {
        // Posted by the ticker every 30 seconds; apart from the rented readout's Refresh, this
        // only re-raises texts derived from the clock.
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(ArrivalText));
        OnPropertyChanged(nameof(WaitCopy));
        RentedRun.Refresh();
        OnPropertyChanged(nameof(RentedStateLine));
        NotifyNoCardFreeChanged();
    }

    public void Dispose()
    {
        // A second Dispose returns at once.
        if (_disposed) return;
        if (_entitlements is not null) _entitlements.Changed -= OnEntitlementsChanged;
        if (_runs is not null) _runs.Changed -= OnTrainingRecordChanged;
        _remainingTicker?.Dispose();
        _remainingTicker = null;
        // The run handlers are unhooked before the parts are disposed, so a late change from a
        // part does not start a refresh pass.
        UnhookRun();
        Record.Dispose();
        Machine?.Dispose();
        DisposeEffort();
        _disposed = true;
    }

    private void RequestUserPause()
    {
        // The pause is shown at once, before the worker confirms; ConfirmUserPause or
        // ReportPauseFailure settles it.
        PauseFailureNotice = null;
        IsUserPaused = true;
        PauseTrainingRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RequestStop()
    {
        // Stopping is marked before the event is raised so Stop disables at once; the owner's
        // request is remembered for the ending mail.
        IsStopping = true;
        _ownerAskedToStop = true;
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The owner closed the application on this screen: a run still busy is stopped.</summary>
    internal void StopForClose()
    {
        // Passed to the work tracker as its stop callback; only a busy run not already stopping is
        // stopped, and without asking.
        if (IsStopping || !Activity.IsBusy) return;
        RequestStop();
    }

    public void ClearStopping()
    {
        IsStopping = false;
        _ownerAskedToStop = false;
    }

    /// <summary>The owner stopped training and the run stopped reporting before its end was heard.</summary>
    internal void StopEndedUnheard()
    {
        // Only a stop already under way can end unheard; the run is then marked over and reads
        // with the unheard sentence.
        if (!IsStopping) return;
        _stopEndedUnheard = true;
        IsStopping = false;
        _ownerAskedToStop = false;
        RunEnded();
    }

    public bool IsStopping
    {
        get => _isStopping;
        private set { if (SetProperty(ref _isStopping, value)) NotifyCommandStates(); }
    }

    private void GoToPhotographs() => _photographs?.Show();

    private void OpenCloudGpu() => _cloudGpu?.Show();

    /// <summary>Ending training cannot be undone, so the owner is asked first.</summary>
    private void AskToStopTraining()
    {
        // Checked again inside the confirm action because the run may have ended or paused while
        // the box was open; with no notice box nothing is asked and nothing is stopped.
        if (!_cancelCommand.CanExecute(null)) return;
        _notice?.Show(DradeDor.Controls.Notice.Decision(
            heading: StopTrainingAskHeading,
            body: StopTrainingAskBody,
            goOnLabel: StopTrainingAnswer,
            wayOutLabel: KeepTrainingAnswer,
            goOn: () => { if (_cancelCommand.CanExecute(null)) _cancelCommand.Execute(null); }));
    }

    /// <summary>Stops the blocking worker, asking first when the block supplied a question.</summary>
    private void AskToStopBlockingWorker()
    {
        if (!_stopBlockingWorkerCommand.CanExecute(null)) return;
        // Without a question the stop runs at once; with one, the box's confirm button carries the
        // stop label and its decline button the question's way out.
        var ask = _blockingWorkerStopAsk;
        if (ask is null) { _stopBlockingWorkerCommand.Execute(null); return; }
        _notice?.Show(DradeDor.Controls.Notice.Decision(
            heading: ask.Heading,
            body: ask.Body,
            goOnLabel: BlockingWorkerStopLabel!,
            wayOutLabel: ask.WayOutLabel,
            goOn: () => { if (_stopBlockingWorkerCommand.CanExecute(null)) _stopBlockingWorkerCommand.Execute(null); }));
    }

    /// <summary>Overrides the block, asking first when the block supplied a question.</summary>
    private void AskToOverride()
    {
        if (!_overrideCommand.CanExecute(null)) return;
        var ask = _overrideAsk;
        // Without a question the override runs at once; with one, the confirm button carries the
        // override label.
        if (ask is null) { _overrideCommand.Execute(null); return; }
        _notice?.Show(DradeDor.Controls.Notice.Decision(
            heading: ask.Heading,
            body: ask.Body,
            goOnLabel: OverrideLabel!,
            wayOutLabel: ask.WayOutLabel,
            goOn: () => { if (_overrideCommand.CanExecute(null)) _overrideCommand.Execute(null); }));
    }

    private void RequestBlockingWorkerStop()
    {
        // Any previous refusal is cleared and the stop marked under way until
        // ReportBlockingWorkerStopFailure or ClearBlock ends it.
        BlockingWorkerStopFailure = null;
        IsStoppingBlockingWorker = true;
        BlockingWorkerStopRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RequestOverride()
    {
        IsOverriding = true;
        OverrideRequested?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyOverrideChanged()
    {
        OnPropertyChanged(nameof(OverrideLabel));
        OnPropertyChanged(nameof(OverrideNote));
        OnPropertyChanged(nameof(ShowsOverride));
        OnPropertyChanged(nameof(ShowsStartFaultCard));
        _overrideCommand.NotifyCanExecuteChanged();
        _askToOverrideCommand.NotifyCanExecuteChanged();
    }

    private void NotifyCommandStates()
    {
        // Re-queries every command and raises the properties that read the same state, so a change
        // in pause, stop, block or end state needs only this one call.
        _cancelCommand.NotifyCanExecuteChanged();
        _resumeCommand.NotifyCanExecuteChanged();
        _pauseCommand.NotifyCanExecuteChanged();
        _resumeTrainingCommand.NotifyCanExecuteChanged();
        _stopBlockingWorkerCommand.NotifyCanExecuteChanged();
        _overrideCommand.NotifyCanExecuteChanged();
        _askToStopTrainingCommand.NotifyCanExecuteChanged();
        _askToStopBlockingWorkerCommand.NotifyCanExecuteChanged();
        _askToOverrideCommand.NotifyCanExecuteChanged();
        _trainAgainCommand.NotifyCanExecuteChanged();
        _stoppedRepairCommand.NotifyCanExecuteChanged();
        _continueToCeremonyCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanTrainAgain));
        OnPropertyChanged(nameof(CanContinueToCeremony));
        OnPropertyChanged(nameof(ShowsContinue));
        OnPropertyChanged(nameof(ShowsCompletionState));
        OnPropertyChanged(nameof(ShowsLearningPane));
        OnPropertyChanged(nameof(PrepCopy));
        OnPropertyChanged(nameof(ShowsComparisonProgress));
        OnPropertyChanged(nameof(ComparisonProgressIndeterminate));
        OnPropertyChanged(nameof(ComparisonProgressFraction));
        OnPropertyChanged(nameof(ComparisonProgressPercent));
        OnPropertyChanged(nameof(ShowsPassRemedy));
        OnPropertyChanged(nameof(ShowsPhotographsEscape));
        OnPropertyChanged(nameof(ShowsRunActions));
        OnPropertyChanged(nameof(ShowsStoppedRepairPrimary));
        OnPropertyChanged(nameof(StoppedRepairLabel));
        NotifyHeadlineChanged();
    }

    private void RequestWake()
    {
        // A repeat press is ignored; the wake flag keeps the button disabled until EndWake.
        if (!_resumeTrainingCommand.CanExecute(null)) return;
        _wakeAsked = true;
        NotifyCommandStates();
        ResumeTrainingRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ends the wake's own busy state.</summary>
    private void EndWake()
    {
        if (_wakeAsked)
        {
            _wakeAsked = false;
            NotifyCommandStates();
        }
    }

    private void RequestResume()
    {
        if (!_resumeCommand.CanExecute(null)) return;
        _resumeAsked = true;
        // Each press gets a new number, which is what EndResume compares against.
        _resumePress++;
        NotifyCommandStates();
        ResumeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RequestStoppedRepair()
    {
        if (_stoppedToolsGap is not { } gap) return;
        StoppedRepairRequested?.Invoke(this, gap);
    }

    /// <summary>Re-reads the pass remedy whenever the subscription's state moves.</summary>
    private void OnEntitlementsChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(ShowsPassRemedy));

    private void EnsureRemainingTicker()
    {
        // No ticker without a dispatcher to post to, after disposal, or while a local run has no
        // estimate; a rented run gets one at once so its readout keeps refreshing.
        if (_remainingTicker is not null || _dispatcher is null || _disposed
            || FirstLightArrival is null && !RunsOnARentedGpu) return;
        var every = TimeSpan.FromSeconds(30);
        // The timer fires off the UI thread, so each tick posts the refresh through the
        // dispatcher.
        _remainingTicker = _clock.CreateTimer(_ => _dispatcher.Post(RefreshRemaining), null, every, every);
    }

    /// <summary>
    /// Expects a non-empty name; the names come from FormatStage's fixed switch.
    /// </summary>
    private static string Capitalised(string name) =>
        name[..1].ToUpperInvariant() + name[1..];

    private static string? FormatStage(JobProgress progress)
    {
        // No stage text without a phase position, even for a named phase.
        if (progress.PhaseIndex <= 0 || progress.PhaseTotal <= 0)
        {
            return null;
        }

        // The model fetch has its own label wherever it falls in the phase order.
        if (string.Equals(progress.Phase, HydratePhase, StringComparison.Ordinal))
        {
            return HydrateStageName;
        }

        // Known trainer phases get plain names; any other phase reads by position, so phase 4 of 6
        // gives "Stage 4 of 6".
        var named = progress.Phase switch
        {
            "CacheLatents" => "reading the photographs",
            "CacheTextEncoder" => "reading the captions",
            "Train" => "training",
            _ => null
        };
        return named is not null
            ? Capitalised(named)
            : string.Create(CultureInfo.InvariantCulture, $"Stage {progress.PhaseIndex} of {progress.PhaseTotal}");
    }

    private static string? FormatModelBytes(JobProgress progress)
    {
        // Bytes show only while the model is being fetched and once its total is known.
        if (!string.Equals(progress.Phase, HydratePhase, StringComparison.Ordinal) || progress.BytesTotal <= 0)
            return null;
        return ByteSize.Describe(progress.BytesTransferred) + " of " + ByteSize.Describe(progress.BytesTotal);
    }

    /// <summary>The trainer's per-step progress redraws, which the percent and the line already show.</summary>
    private static bool IsStepSpam(string line) => line.Contains("%|", StringComparison.Ordinal) ||
                                                   line.Contains("it/s", StringComparison.Ordinal);

    /// <summary>The local time of day with a plain word for the part of the day.</summary>
    private string FormatArrival(DateTimeOffset arrival)
    {
        // Example: an arrival at 14:05 local reads "around 2:05 pm this afternoon"; hours before 5
        // in the morning also read "tonight".
        var local = TimeZoneInfo.ConvertTime(arrival, _clock.LocalTimeZone);
        var clock = local.ToString("h:mm tt", CultureInfo.InvariantCulture).ToLowerInvariant();
        var day = local.Hour is >= 5 and < 12
            ? "in the morning"
            : local.Hour is >= 12 and < 18 ? "this afternoon" : "tonight";
        return "around " + clock + " " + day;
    }

    // ---- The wait ledger: the run's own stages ----

    /// <summary>The run's own stages, as the rented card reports them and as the trainer says them after.</summary>
    private static readonly string[] RentedStages =
    {
        "Asking RunPod for a card",
        "Card found",
        "Loading Calletec onto the card",
        "Starting Calletec on the card",
        HydrateStageName,
        ReadingThePhotographsStage,
        ReadingTheCaptionsStage,
        TrainingStage,
    };

    /// <summary>
    /// The local run's rows. With RentedStages above they give the ledger's row indices, so
    /// RefreshEffort's rented indices 0, 2 and 3 are positions in RentedStages.
    /// </summary>
    private static readonly string[] LocalStages =
    {
        StartingTheTrainerStage,
        ReadingThePhotographsStage,
        ReadingTheCaptionsStage,
        TrainingStage,
    };

    /// <summary>The ledger of the run's stages.</summary>
    public EffortLedgerViewModel Ledger => _ledger ??= new EffortLedgerViewModel(_clock, _motion);

    public bool ShowsLedger => Ledger.IsWorking;

    /// <summary>Keeps the ledger working while the ceremony's pictures are made after the stream has ended.</summary>
    internal void KeepEffortAliveForCeremony(bool hold)
    {
        // A repeat call with the same value does nothing; a change refreshes the ledger at once.
        if (_ceremonyHoldsEffort == hold) return;
        _ceremonyHoldsEffort = hold;
        RefreshEffort();
    }

    /// <summary>The screen's own raised facts drive the ledger.</summary>
    private void HookEffort(IWorkInProgress? work)
    {
        PropertyChanged += OnEffortFactChanged;
        Activity.PropertyChanged += OnEffortActivityChanged;
        Ledger.PropertyChanged += OnLedgerChanged;
        // The tracker gets StopForClose, so closing the application can stop a busy run.
        _ledgerTracking = work?.Track(WorkKind.Run, Ledger, "training", StopForClose);
        RefreshEffort();
    }

    private void DisposeEffort()
    {
        _ceremonyHoldsEffort = false;
        PropertyChanged -= OnEffortFactChanged;
        Activity.PropertyChanged -= OnEffortActivityChanged;
        _ledgerTracking?.Dispose();
        _ledgerTracking = null;
        if (_ledger is not null)
        {
            _ledger.PropertyChanged -= OnLedgerChanged;
            _ledger.Dispose();
        }
    }

    private void OnEffortFactChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the facts the ledger reads trigger a refresh.
        if (e.PropertyName is nameof(RentedStage) or nameof(HasRentedCard) or nameof(RunsOnARentedGpu)
            or nameof(StageText) or nameof(RunIsOver))
            RefreshEffort();
    }

    private void OnEffortActivityChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(JobActivityViewModel.IsBusy) or nameof(JobActivityViewModel.IsDone))
            RefreshEffort();
    }

    private void OnLedgerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EffortLedgerViewModel.IsWorking)) OnPropertyChanged(nameof(ShowsLedger));
    }

    private void RefreshEffort()
    {
        var ledger = Ledger;
        // Busy means the activity is busy and the run is not over.
        var busy = Activity.IsBusy && !RunIsOver;
        // Idle and not held: once rows exist, the ledger completes on success, stops on an error
        // or an ended run, and clears otherwise; with no rows yet nothing is shown.
        if (!busy && !_ceremonyHoldsEffort)
        {
            if (!_ledgerRowsBuilt) return;
            if (Activity.IsDone) ledger.Complete();
            else if (Activity.HasError || RunIsOver) ledger.Stop();
            else ledger.Clear();
            return;
        }
        // Held for the ceremony after the stream went idle: the comparison row is built once and
        // the ledger kept on it.
        if (_ceremonyHoldsEffort && !busy)
        {
            if (!_ledgerRowsBuilt || !string.Equals(_ledgerExtraStage, MakingTheComparisonStage, StringComparison.Ordinal))
            {
                // The comparison has the whole ledger to itself
                ledger.Show([MakingTheComparisonStage]);
                _ledgerRowsBuilt = true;
                _ledgerRowsRented = false;
                _ledgerExtraStage = MakingTheComparisonStage;
            }
            ledger.Advance(0, null);
            return;
        }
        var rented = RunsOnARentedGpu;
        var stage = StageText;
        var knownStages = rented ? RentedStages : LocalStages;
        // A stage text the table does not know becomes an extra last row, except the rented
        // readout's own state lines, which are handled further down.
        var extraStage = stage is not null && Array.IndexOf(knownStages, stage) < 0 && !IsRentedStageLine(stage)
            ? stage : null;
        // Rows are rebuilt only when none exist, the run switched between local and rented, or the
        // extra stage changed.
        if (!_ledgerRowsBuilt || _ledgerRowsRented != rented || !string.Equals(_ledgerExtraStage, extraStage, StringComparison.Ordinal))
        {
            // A stage the table does not know gets a row of its own
            var rows = extraStage is null ? knownStages : [.. knownStages, extraStage];
            ledger.Show(rows);
            _ledgerRowsBuilt = true;
            _ledgerRowsRented = rented;
            _ledgerExtraStage = extraStage;
        }
        // Example: a local run reading "Reading the captions" advances to row 2; an unknown "Stage
        // 4 of 6" advances to row 4, the extra row.
        var stageIndex = RunStageIndex(knownStages, stage, extraStage);
        if (stageIndex is { } index)
        {
            ledger.Advance(index, null);
            return;
        }
        // With no matching stage a local run stays on its first row.
        if (!rented)
        {
            ledger.Advance(0, null);
            return;
        }
        // A rented run without a named stage follows the readout: waiting is row 0 and starting
        // row 2, both timed from when that wait began; anything later sits on row 3.
        switch (RentedStage.GetValueOrDefault())
        {
            case RentedRunStage.Queued:
                ledger.Advance(0, StageBegan());
                break;
            case RentedRunStage.Starting:
                ledger.Advance(2, StageBegan());
                break;
            default:
                ledger.Advance(3, null);
                break;
        }
    }

    /// <summary>When the rented card's current wait began, by this screen's clock.</summary>
    private DateTimeOffset? StageBegan()
    {
        // The readout's waited span is subtracted from now to give the start instant; no span
        // gives no start time.
        var waited = RentedRun.Waited;
        return waited is { } started ? _clock.GetUtcNow() - started : null;
    }

    /// <summary>The ledger row for the current stage, or null when the stage is a rented state line.</summary>
    private static int? RunStageIndex(string[] known, string? stage, string? extra)
    {
        // Rented state lines never index the table, so the readout's stage decides the row
        // instead.
        if (stage is null || IsRentedStageLine(stage)) return null;
        var index = Array.IndexOf(known, stage);
        if (index >= 0) return index;
        // An unknown stage maps to the extra row only when one was added.
        return extra is null ? null : known.Length;
    }

    private static bool IsRentedStageLine(string stage) =>
        string.Equals(stage, "Waiting for a rented card", StringComparison.Ordinal) ||
        string.Equals(stage, "Starting the rented card", StringComparison.Ordinal);

    // ---- The rented run ------------------

    /// <summary>The rented card's readout.</summary>
    public RentedMachineReadoutViewModel RentedRun { get; }

    public bool RunsOnARentedGpu => RentedRun.IsRented;

    public string? RunCloudGpuProviderId => RentedRun.CloudGpuProviderId;
    public bool ShowsLocalMachineReadout => Machine is not null && !RunsOnARentedGpu;

    /// <summary>Pause is offered only for a run on this machine.</summary>
    public bool ShowsPauseControl => !IsUserPaused && !RunsOnARentedGpu;

    /// <summary>The rented run's current step.</summary>
    public RentedRunStage? RentedStage => RentedRun.Stage;

    /// <summary>The card the provider confirmed.</summary>
    public string? RentedCardName => RentedRun.CardName;

    /// <summary>Where the card sits.</summary>
    public string? RentedDataCentre => RentedRun.DataCentre;

    /// <summary>Whether there is a rented card to show.</summary>
    public bool HasRentedCard => RentedRun.HasCard;

    public bool IsRentedRunWaiting => RentedRun.IsWaiting;

    /// <summary>No rented card is free right now.</summary>
    public bool ShowsNoCardFree => !RunIsOver && RentedRun.IsNoCardFree;

    public string? NoCardFreeSentence => ShowsNoCardFree ? RentedRun.NoCardFreeSentence : null;

    public bool ShowsNoCardFreeLink => ShowsNoCardFree && _cloudGpu is not null;

    /// <summary>What the rented card's work is doing right now.</summary>
    public string? RentedStateLine => RentedRun.StateLine;

    /// <summary>Folds in a rented run this process has just sent.</summary>
    /// <param name="providerId">The provider this run was sent to.</param>
    public void SetRentedRun(string? requestedCard, int? storeDataCentresCarrying = null, string? providerId = null)
    {
        // A local plan's arrival was timed for this machine, so it is withdrawn once a rented run
        // is entered.
        if (!RunsOnARentedGpu && _arrivalSource == ArrivalSource.LocalPlan) WithdrawTheArrival();
        // The enter notifications fire only when the readout reports a change; the card estimate
        // is tried either way.
        if (RentedRun.Enter(requestedCard, storeDataCentresCarrying, providerId))
            EnterRentedRun();
        EstimateFromTheAssignedCard();
    }

    public void ApplyShipping(JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        ApplyRentedFacts(progress);
        // While shipping, only rented facts and the stage are taken; log lines and figures wait
        // for Apply.
        StageText = FormatStage(progress) ?? RentedStageText();
    }

    private void ApplyRentedFacts(JobProgress progress)
    {
        // A report naming a rented stage withdraws a local plan's arrival even before the run
        // counts as rented.
        if (progress.RentedStage is not null && !RunsOnARentedGpu && _arrivalSource == ArrivalSource.LocalPlan)
            WithdrawTheArrival();
        var change = RentedRun.Apply(progress);
        // Leaving the rented run ends the handling of this report; no stage or card changes are
        // raised after it.
        if (change.HasFlag(RentedReadoutChange.Left)) { LeaveRentedRun(); return; }
        if (change.HasFlag(RentedReadoutChange.Entered)) EnterRentedRun();
        if (change.HasFlag(RentedReadoutChange.Ended)) OnPropertyChanged(nameof(RentedStateLine));
        if (change.HasFlag(RentedReadoutChange.StageChanged))
        {
            OnPropertyChanged(nameof(RentedStage));
            OnPropertyChanged(nameof(RentedStateLine));
            OnPropertyChanged(nameof(IsRentedRunWaiting));
            NotifyNoCardFreeChanged();
        }
        if (change.HasFlag(RentedReadoutChange.CardChanged))
        {
            NotifyRentedCard();
            OnPropertyChanged(nameof(RentedStateLine));
        }
        // Each report gives the card table a chance to time the finish.
        EstimateFromTheAssignedCard();
    }

    /// <summary>Estimates the finish from the rented card's table until the trainer gives its own.</summary>
    private void EstimateFromTheAssignedCard()
    {
        // The confirmed card is preferred over the requested one.
        var card = RentedRun.Card ?? RentedRun.RequestedCard;
        // Skipped once the trainer has given an ETA, or when the table already timed this same
        // card.
        if (card is null || _arrivalSource == ArrivalSource.Trainer ||
            (_arrivalSource == ArrivalSource.CardTable && string.Equals(_estimatedCard, card, StringComparison.Ordinal)))
            return;
        // The table times the run from the card and TotalSteps; when it has no figure, an earlier
        // table estimate is withdrawn rather than left standing for a different card.
        if (HardwareMath.RentedEstimateMinutes(card, TotalSteps) is { } minutes)
        {
            _estimatedCard = card;
            _arrivalSource = ArrivalSource.CardTable;
            FirstLightArrival = _clock.GetUtcNow().AddMinutes(minutes);
            OnPropertyChanged(nameof(WaitCopy));
        }
        else if (_arrivalSource == ArrivalSource.CardTable) WithdrawTheArrival();
    }

    /// <summary>Offers the local plan's arrival where the screen has none yet.</summary>
    private void PresentTheLocalPlan()
    {
        // Nothing to offer without a plan; an existing estimate is kept, and only an empty one is
        // filled.
        if (_localPlanMinutes <= 0 || _localPlanArrival is not { } arrival) return;
        if (FirstLightArrival is null)
        {
            _arrivalSource = ArrivalSource.LocalPlan;
            FirstLightArrival = arrival;
        }
        OnPropertyChanged(nameof(WaitCopy));
    }

    /// <summary>Takes back an arrival that no longer fits the run.</summary>
    private void WithdrawTheArrival()
    {
        _estimatedCard = null;
        _arrivalSource = ArrivalSource.None;
        FirstLightArrival = null;
        OnPropertyChanged(nameof(WaitCopy));
    }

    private void EnterRentedRun()
    {
        NotifyRentedRunChanged();
        // The local sampler stops because it cannot measure a rented card, and the ticker starts
        // because a rented run shows its remaining text even without an estimate.
        Machine?.Stop();
        EnsureRemainingTicker();
        OnPropertyChanged(nameof(StageText));
    }

    private void LeaveRentedRun()
    {
        // On leaving, a table estimate no longer fits and is withdrawn, the local plan can return,
        // and local sampling resumes if the run is still busy.
        _estimatedCard = null;
        NotifyRentedRunChanged();
        NotifyRentedCard();
        if (_arrivalSource == ArrivalSource.CardTable) WithdrawTheArrival();
        PresentTheLocalPlan();
        if (Activity.IsBusy) Machine?.Start();
    }

    /// <summary>The next run begins: back to before any card.</summary>
    private void ClearRentedRun()
    {
        // Read before Clear, so the rented notifications fire only when a rented run is actually
        // left.
        var wasRented = RunsOnARentedGpu;
        _estimatedCard = null;
        RentedRun.Clear();
        if (wasRented) NotifyRentedRunChanged();
        NotifyRentedCard();
    }

    private void NotifyRentedRunChanged()
    {
        OnPropertyChanged(nameof(RunsOnARentedGpu));
        OnPropertyChanged(nameof(HasMachineReadout));
        OnPropertyChanged(nameof(ShowsLocalMachineReadout));
        OnPropertyChanged(nameof(ShowsPauseControl));
        NotifyCommandStates();
        OnPropertyChanged(nameof(ArrivalText));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(WaitCopy));
        OnPropertyChanged(nameof(RentedStage));
        OnPropertyChanged(nameof(RentedStateLine));
        OnPropertyChanged(nameof(IsRentedRunWaiting));
        NotifyNoCardFreeChanged();
    }

    private void NotifyRentedCard()
    {
        OnPropertyChanged(nameof(RentedCardName));
        OnPropertyChanged(nameof(RentedDataCentre));
        OnPropertyChanged(nameof(HasRentedCard));
    }

    /// <summary>The rented run's own stage wording, where there is no named phase.</summary>
    private string RentedStageText() => RentedRun.StageText;

    private void StartSamplingUnlessRented()
    {
        if (!RunsOnARentedGpu) Machine?.Start();
    }

    private void NotifyNoCardFreeChanged()
    {
        OnPropertyChanged(nameof(ShowsNoCardFree));
        OnPropertyChanged(nameof(NoCardFreeSentence));
        OnPropertyChanged(nameof(ShowsNoCardFreeLink));
        OnPropertyChanged(nameof(ShowsWaitCopy));
    }

    // ---------------------------------------------------------------------
    //  The Running screen's own model
    // ---------------------------------------------------------------------

    /// <summary>The progress line, assembled from the run's own facts.</summary>
    public PassageLineModel Line
    {
        get => _line;
        private set
        {
            // Replaced only when SameAs reports a difference, so an unchanged line raises nothing.
            if (!value.SameAs(_line))
            {
                _line = value;
                OnPropertyChanged(nameof(Line));
            }
        }
    }

    public string RunSentence { get => _runSentence; private set => SetProperty(ref _runSentence, value); }

    public RunSentenceTone RunSentenceTone
    {
        get => _runSentenceTone;
        private set { if (SetProperty(ref _runSentenceTone, value)) OnPropertyChanged(nameof(ShowsStateSentence)); }
    }

    /// <summary>A note under the sentence.</summary>
    public string? RunSentenceNote { get => _runSentenceNote; private set => SetProperty(ref _runSentenceNote, value); }

    public bool RunSentenceNoteIsWarn { get => _runSentenceNoteIsWarn; private set => SetProperty(ref _runSentenceNoteIsWarn, value); }

    /// <summary>What the strip under the line holds.</summary>
    public RunStrip Strip
    {
        get => _strip;
        private set
        {
            if (SetProperty(ref _strip, value))
            {
                OnPropertyChanged(nameof(ShowsModelStrip));
                OnPropertyChanged(nameof(ShowsRecordStrip));
                OnPropertyChanged(nameof(ShowsPictureStrip));
                OnPropertyChanged(nameof(ShowsStrip));
            }
        }
    }

    public bool ShowsModelStrip => Strip == RunStrip.Model;
    public bool ShowsRecordStrip => Strip == RunStrip.Record;
    public bool ShowsPictureStrip => Strip == RunStrip.Pictures;

    public IReadOnlyList<RunPicture> Pictures
    {
        get => _pictures;
        private set
        {
            // Compared by number and the made and current flags only, so changed tips alone do not
            // raise.
            if (!SamePictures(_pictures, value))
            {
                _pictures = value;
                OnPropertyChanged(nameof(Pictures));
            }
        }
    }

    public IReadOnlyList<RunCommand> RunCommands
    {
        get => _runCommands;
        private set
        {
            if (!RunCommand.SameSet(_runCommands, value))
            {
                _runCommands = value;
                OnPropertyChanged(nameof(RunCommands));
            }
        }
    }

    /// <summary>The model's own download is primary when no run command is.</summary>
    public bool PrefetchDownloadIsPrimary { get => _prefetchDownloadIsPrimary; private set => SetProperty(ref _prefetchDownloadIsPrimary, value); }

    public bool ShowsRunBody => !ShowsStartFaultCard;

    /// <summary>
    /// The error tile hides behind the start-fault card and otherwise shows while there is
    /// learning, the run is live, or the completion state is up.
    /// </summary>
    public bool ShowsErrorTile => !ShowsStartFaultCard
        && (HasLearning || (!HasStopped && !RunIsOver) || AwaitingCeremonyContinue);

    public bool ShowsMachineTiles => !ShowsStartFaultCard && HasMachineReadout;

    /// <summary>The device doing the work, kept across the whole run so its trace persists.</summary>
    public MachineDeviceViewModel RunCard =>
        _runCard ??= NewRunCard(RunsOnARentedGpu);

    /// <summary>The whole-computer figures behind the host tile.</summary>
    public MachineHostViewModel RunComputer => _runComputer ??= new MachineHostViewModel(RunHost);

    /// <summary>The picture model's size while it is fetched.</summary>
    public string? ModelStripFigure => ModelPrefetch.SizeText;

    /// <summary>The picture model's caption: its time left, status, or the lead's first sentence.</summary>
    public string? ModelStripCaption =>
        ModelPrefetch.EtaText ?? ModelPrefetch.StatusText ?? (ShowsModelRowLead ? LeadCaption(ModelPrefetch.LeadText) : null);

    /// <summary>The lead's first sentence that carries a figure, or else its first sentence, ending with a period.</summary>
    private static string? LeadCaption(string? lead)
    {
        if (string.IsNullOrWhiteSpace(lead)) return null;
        // Split on ". " so the last sentence keeps its own period. Example: "The model is 6 GB. It
        // downloads once." gives "The model is 6 GB.", the first part with a digit.
        var sentences = lead.Split(". ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var first = sentences.FirstOrDefault(sentence => sentence.Any(char.IsDigit)) ?? sentences[0];
        return first.EndsWith('.') ? first : first + ".";
    }

    /// <summary>The picture model strip's tooltip.</summary>
    public SetupTip ModelStripTip
    {
        get
        {
            // The title line carries the size when it is known; the second line is the lead when
            // there is one, otherwise the standing explanation.
            var lines = new List<string>(3);
            if (!string.IsNullOrEmpty(ModelPrefetch.Title))
            {
                lines.Add(!string.IsNullOrEmpty(ModelPrefetch.SizeText)
                    ? string.Create(CultureInfo.InvariantCulture, $"{ModelPrefetch.Title}, {ModelPrefetch.SizeText}.")
                    : ModelPrefetch.Title + ".");
            }
            lines.Add(ModelPrefetch.HasLeadText
                ? ModelPrefetch.LeadText!
                : "Training goes on while it downloads. The first look waits for it if it is not here when training ends.");
            return new SetupTip("The picture model", lines, ModelPrefetch.StatusText);
        }
    }

    /// <summary>The host column's device: this computer when the card is rented, otherwise the card itself.</summary>
    private MachineDeviceViewModel RunHost =>
        _runHost ??= RunsOnARentedGpu
            ? new MachineDeviceViewModel("host", "This computer", true, "")
            : RunCard;

    private void HookRun()
    {
        if (_runHooked) return;
        _runHooked = true;
        PropertyChanged += OnRunFactChanged;
        Activity.PropertyChanged += OnRunPartChanged;
        Ledger.PropertyChanged += OnRunPartChanged;
        ModelPrefetch.PropertyChanged += OnRunPartChanged;
        Record.PropertyChanged += OnRunPartChanged;
        RentedRun.PropertyChanged += OnRunPartChanged;
        // The sampler is only hooked when this machine has one.
        if (Machine is not null)
        {
            Machine.Sampled += OnRunSampled;
            Machine.PropertyChanged += OnRunMachineChanged;
        }
        // A first pass fills the outputs before any change arrives.
        RefreshRun();
    }

    private void UnhookRun()
    {
        if (!_runHooked) return;
        _runHooked = false;
        PropertyChanged -= OnRunFactChanged;
        Activity.PropertyChanged -= OnRunPartChanged;
        Ledger.PropertyChanged -= OnRunPartChanged;
        ModelPrefetch.PropertyChanged -= OnRunPartChanged;
        Record.PropertyChanged -= OnRunPartChanged;
        RentedRun.PropertyChanged -= OnRunPartChanged;
        if (Machine is not null)
        {
            Machine.Sampled -= OnRunSampled;
            Machine.PropertyChanged -= OnRunMachineChanged;
        }
    }

    /// <summary>What the screen's own refresh writes, so a change to it does not trigger another refresh.</summary>
    private static readonly HashSet<string> RunOutputs =
    [
        nameof(Line), nameof(RunSentence), nameof(RunSentenceTone), nameof(RunSentenceNote),
        nameof(RunSentenceNoteIsWarn), nameof(Strip), nameof(ShowsModelStrip), nameof(ShowsRecordStrip),
        nameof(ShowsPictureStrip), nameof(Pictures), nameof(RunCommands), nameof(PrefetchDownloadIsPrimary),
        nameof(ShowsRunBody), nameof(ShowsErrorTile), nameof(ShowsMachineTiles), nameof(ModelStripFigure),
        nameof(ModelStripCaption), nameof(ModelStripTip), nameof(ErrorTileTip),
        nameof(RunCard), nameof(RunComputer), nameof(StatusFigure),
        nameof(StatusWord), nameof(StatusIsFailed), nameof(StatusTip), nameof(ShowsReadyTime),
        nameof(ReadyTime), nameof(ReadyTimeIsWord), nameof(ReadyTimeTip),
        nameof(ShowsStateSentence), nameof(SentenceMark), nameof(SentenceMarksInformation),
        nameof(SentenceMarksDone), nameof(SentenceMarksPaused), nameof(Faults), nameof(ShowsFaults),
        nameof(ShowsStrip), nameof(ShowsTiles),
    ];

    private void OnRunFactChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to one of this pass's own outputs does not start another pass.
        if (e.PropertyName is not null && RunOutputs.Contains(e.PropertyName)) return;
        RefreshRun();
    }

    private void OnRunPartChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshRun();
    }

    /// <summary>The screen's one presentation pass, recomputed from the run's own facts.</summary>
    private void RefreshRun()
    {
        // Skipped while a pass is running, so the changes it raises cannot recurse, and after
        // disposal.
        if (_refreshingRun || _disposed) return;
        _refreshingRun = true;
        try
        {
            // Order matters: the power reading and sentence come first because ReadFaults reads
            // the sentence and note, the commands decide whether the prefetch download is primary,
            // and the line's spoken text reads RunSentence.
            ReadPowerAtStart();
            ReadSentence();
            Strip = ReadStrip();
            Pictures = ReadPictures();
            var commands = ReadRunCommands();
            RunCommands = commands;
            PrefetchDownloadIsPrimary = !commands.Any(command => command.IsPrimary);
            Line = ReadLine();
            ReadStatus();
            Faults = ReadFaults();
            // Tiles come last and read the state the earlier steps have settled.
            ReadTiles();
            OnPropertyChanged(nameof(ShowsRunBody));
            OnPropertyChanged(nameof(ShowsErrorTile));
            OnPropertyChanged(nameof(ShowsMachineTiles));
            OnPropertyChanged(nameof(ShowsStrip));
            OnPropertyChanged(nameof(ShowsTiles));
            OnPropertyChanged(nameof(ModelStripFigure));
            OnPropertyChanged(nameof(ModelStripCaption));
            OnPropertyChanged(nameof(ModelStripTip));
        }
        finally { _refreshingRun = false; }
    }

    /// <summary>Writes the bottom bar's sentence, its tone, and the note under it.</summary>
    private void ReadSentence()
    {
        // The note and its warning flag are cleared on every pass; only the first-scene failure
        // and the battery check below set them again.
        RunSentenceNote = null;
        RunSentenceNoteIsWarn = false;
        // Priority: stopping, a stop notice, the completion state, a rule pause with a reason, an
        // ended run, the owner's pause, no card free, then the normal training copy.
        if (IsStopping) { Say(StoppingSentence, RunSentenceTone.Quiet); return; }
        if (StopNotice is { } stopped) { Say(stopped, RunSentenceTone.Error); return; }
        if (AwaitingCeremonyContinue && !CrownStanding)
        {
            if (ShowsFirstSceneFailure)
            {
                Say("The first scene could not be rendered.", RunSentenceTone.Error);
                RunSentenceNote = PrepCopy;
                return;
            }
            if (_firstLookPrepComplete)
            {
                Say(IsComparisonReady ? ComparisonReadySentence : FirstLookReadyCopy, RunSentenceTone.Quiet);
                return;
            }
            Say(PrepCopy ?? CompletedCopy, RunSentenceTone.Quiet);
            return;
        }
        if (IsPaused && PauseReason is { } reason) { Say(reason, RunSentenceTone.Error); return; }
        // A run that stopped reporting after Stop gets its own sentence.
        if (RunIsOver && !CrownStanding) { Say(_stopEndedUnheard ? StopEndedUnheardSentence : StoppedCopy, RunSentenceTone.Quiet); return; }
        if (IsUserPaused) { Say(PausedSentence, RunSentenceTone.Quiet); return; }
        if (ShowsNoCardFree && NoCardFreeSentence is { } rentedSentence) { Say(rentedSentence, RunSentenceTone.Warn); return; }
        Say(TrainingWaitCopy, RunSentenceTone.Quiet);

        // A run started on battery keeps the computer awake and drains it, so the owner is told
        if (RunsOnBattery())
        {
            RunSentenceNote = OnBatteryLine;
            RunSentenceNoteIsWarn = true;
        }
    }

    private void Say(string sentence, RunSentenceTone tone)
    {
        RunSentence = sentence;
        RunSentenceTone = tone;
    }

    /// <summary>Reads the power source once when a run becomes busy, and forgets it when it is not.</summary>
    private void ReadPowerAtStart()
    {
        var busy = Activity.IsBusy;
        // The power source is read once, on the idle-to-busy edge; an idle run forgets it, so each
        // run reads afresh.
        if (busy && !_runWasBusy) _startedOnBattery = PowerReader.Read() == PowerSource.Battery;
        else if (!busy) _startedOnBattery = false;
        _runWasBusy = busy;
    }

    private bool RunsOnBattery()
    {
        // No warning for a rented card; once this machine reads as not on battery the mark clears,
        // and the warning stays off for the rest of that run.
        if (!_startedOnBattery || RunsOnARentedGpu) return false;
        if (PowerReader.Read() != PowerSource.Battery)
        {
            _startedOnBattery = false;
            return false;
        }

        return true;
    }

    /// <summary>The record once a stopped run has one; pictures while they are made; the model while it is still on its way.</summary>
    private RunStrip ReadStrip()
    {
        // Priority: a stopped run's record, then the after-training pictures unless the first
        // scene failed, then the picture model while it is still coming or has a lead to show.
        var waiting = ModelPrefetch.IsVisible && (!ModelPrefetch.IsReady || ModelPrefetch.HasLeadText);
        if (HasStopped && Record.HasRecord) return RunStrip.Record;
        if (AwaitingCeremonyContinue && !ShowsFirstSceneFailure) return RunStrip.Pictures;
        return waiting ? RunStrip.Model : RunStrip.None;
    }

    /// <summary>The pictures made after training: made, being made, or waiting.</summary>
    private List<RunPicture> ReadPictures()
    {
        if (!AwaitingCeremonyContinue) return new List<RunPicture>();
        var total = PictureTotal();
        // Example with 20 pictures on picture 5: 1 to 4 are made, 5 is being made, 6 to 20 wait;
        // once prep is complete current becomes 21 and every picture reads made.
        var current = _firstLookPrepComplete ? total + 1 : Math.Clamp(_comparisonPictureCurrent, 1, total);
        var pictures = new List<RunPicture>(total);
        for (var number = 1; number <= total; number++)
        {
            var made = number < current;
            var marked = !_firstLookPrepComplete && number == current;
            var status = made ? "Made." : marked ? "Being made." : "Waiting.";
            pictures.Add(new RunPicture(number, made, marked,
                new SetupTip(total == 1 ? "The first picture" : $"Picture {number} of {total}", [status],
                    total == 1 ? null : "Shown when you choose, never before: the choice is blind.")));
        }
        return pictures;
    }

    /// <summary>The stream's own count once it has one; otherwise one picture for a single version, or the full comparison.</summary>
    private int PictureTotal()
    {
        // The stream's count wins; before it, one saved version means one picture and more mean
        // ComparisonPictureCount.
        if (_comparisonPictureTotal <= 0) return SavedVersionCount == 1 ? 1 : ComparisonPictureCount;
        return _comparisonPictureTotal;
    }

    private static bool SamePictures(IReadOnlyList<RunPicture> one, IReadOnlyList<RunPicture> other) =>
        one.Count == other.Count && one.Zip(other).All(pair =>
            pair.First.Number == pair.Second.Number && pair.First.IsMade == pair.Second.IsMade &&
            pair.First.IsCurrent == pair.Second.IsCurrent);

    /// <summary>The bottom bar's buttons for the run's current state.</summary>
    private List<RunCommand> ReadRunCommands()
    {
        // Priority: Train again (with the tools repair as primary when one is offered), then the
        // completion buttons, nothing on a start fault, Resume for a rule pause on an ended run,
        // then the live run's pause or resume plus Stop.
        var commands = new List<RunCommand>(3);
        if (CanTrainAgain)
        {
            var tip = new SetupTip(TrainAgainLabel,
                ["A new run from the beginning. It uses your photographs and settings as they are now."], null);
            if (ShowsStoppedRepairPrimary)
            {
                commands.Add(new RunCommand(RunCommandKind.TrainAgain, TrainAgainLabel, TrainAgainCommand, false, tip));
                commands.Add(new RunCommand(RunCommandKind.StoppedRepair, StoppedRepairLabel, StoppedRepairCommand, true, null));
            }
            else
            {
                commands.Add(new RunCommand(RunCommandKind.TrainAgain, TrainAgainLabel, TrainAgainCommand, true, tip));
            }
            return commands;
        }
        if (AwaitingCeremonyContinue)
        {
            // With a first-scene remedy, Continue stays secondary and the remedy is primary.
            if (ShowsFirstSceneRemedy && FirstSceneRemedyLabel is { } remedy)
            {
                commands.Add(new RunCommand(RunCommandKind.Continue, ContinueText, ContinueToCeremonyCommand, false, ContinueTip()));
                commands.Add(new RunCommand(RunCommandKind.FirstSceneRemedy, remedy, FirstSceneRemedyCommand, true, null));
            }
            else if (CanContinueToCeremony)
            {
                commands.Add(new RunCommand(RunCommandKind.Continue, ContinueText, ContinueToCeremonyCommand, ContinueIsPrimary, ContinueTip()));
            }
            return commands;
        }
        if (ShowsStartFaultCard) return commands;
        // A rule-paused run that has ended is offered Resume alone, ahead of the live-run check
        // below.
        if (RunIsOver && IsPaused)
        {
            commands.Add(ResumeAfterPause());
            return commands;
        }
        if (!ShowsRunActions) return commands;
        if (IsUserPaused)
        {
            commands.Add(new RunCommand(RunCommandKind.Resume, ResumeLabel, ResumeTrainingCommand, true,
                new SetupTip(ResumeLabel, ["Wakes the same run where it was held."], null)));
        }
        else if (IsPaused)
        {
            commands.Add(ResumeAfterPause());
        }
        else if (ShowsPauseControl)
        {
            commands.Add(new RunCommand(RunCommandKind.Pause, PauseLabel, PauseCommand, false,
                new SetupTip(PauseLabel, ["Holds the run where it is. Nothing is lost, and the card stays reserved until you resume."], null)));
        }
        // Stop goes through the asking command, so the owner confirms before the run ends.
        commands.Add(new RunCommand(RunCommandKind.Stop, StopLabel, AskToStopTrainingCommand, false,
            new SetupTip(StopLabel, ["Ends the run. It asks first: a stopped run cannot pick up where it stopped."], null)));
        return commands;
    }

    private RunCommand ResumeAfterPause() =>
        new RunCommand(RunCommandKind.Resume, ResumeLabel, ResumeCommand, true,
            new SetupTip(ResumeLabel, ["Starts training again. Every hour completed is saved."], null));

    private SetupTip ContinueTip() =>
        new SetupTip(ContinueText,
            [ShowsFirstSceneFailure ? "Opens the crown. The likeness is kept." : "Opens the crown and your first look."], null);

    /// <summary>
    /// Reads as stopped only when over, not in the completion or crown state, and not held by a
    /// rule pause.
    /// </summary>
    private bool ReadsAsStopped() => RunIsOver && !AwaitingCeremonyContinue && !CrownStanding && !IsPaused;

    /// <summary>The progress line: setup, training, the pictures after it, and the first look, with the head at the run's position.</summary>
    private PassageLineModel ReadLine()
    {
        // A start fault shows no line.
        if (ShowsStartFaultCard) return PassageLineModel.Empty;
        var rented = RunsOnARentedGpu;
        var setup = SetupStages(rented);
        // Example for a local run: ready is 0.11 and trained 0.84, so training fills 0.73 of the
        // line.
        var ready = rented ? RentedReadyShare : LocalReadyShare;
        var trained = 1d - ComparisonShare;
        var total = PictureTotal();
        var onePicture = AwaitingCeremonyContinue && total == 1;
        var comparing = AwaitingCeremonyContinue && !_firstLookPrepComplete;
        var done = AwaitingCeremonyContinue && _firstLookPrepComplete;
        var stopped = ReadsAsStopped();
        var training = IsTraining();
        var trains = !AwaitingCeremonyContinue && !stopped && training;
        // A paused state is not shown on a stopped line.
        var paused = !stopped && (IsUserPaused || IsPaused);
        var failed = stopped && HasStopped;
        var setupIndex = SetupIndex(setup);
        var share = TrainingShare();

        double head;
        if (done)
        {
            head = 1d;
        }
        else if (comparing)
        {
            // Example with 20 pictures on picture 5: head = 0.84 + 4.5 / 20 × 0.16 = 0.876, the
            // middle of that picture's slot.
            var current = Math.Clamp(_comparisonPictureCurrent, 1, total);
            head = trained + (current - 0.5) / total * (1d - trained);
        }
        else if (trains || stopped && training)
        {
            // Training half done on a local run puts the head at 0.11 + 0.5 × 0.73 = 0.475.
            head = ready + share * (trained - ready);
        }
        else
        {
            // Before training the head sits mid-way through the current setup stage: three stages
            // on stage 1 give (1 + 0.5) / 3 × 0.11 = 0.055, and an unknown stage counts as the
            // first.
            head = (Math.Max(setupIndex, 0) + 0.5) / setup.Length * ready;
        }

        // Done outranks failed, failed outranks stopped, and stopped outranks paused.
        var headKind = done ? PassageLineHead.Done
            : failed ? PassageLineHead.Failed
            : stopped ? PassageLineHead.Stopped
            : paused ? PassageLineHead.Paused
            : PassageLineHead.Moving;

        // Major ticks mark the start, ready and trained; minor ticks split setup by stage,
        // training by round and the comparison into quarters unless it is one picture. Four rounds
        // locally put ticks at 0.2925, 0.475 and 0.6575.
        var ticks = new List<PassageLineTick>
        {
            new PassageLineTick(0d, false), new PassageLineTick(ready, false), new PassageLineTick(trained, false),
        };
        for (var i = 1; i < setup.Length; i++)
            ticks.Add(new PassageLineTick((double)i / setup.Length * ready, true));
        var rounds = Math.Max(TotalEpochs, 1);
        for (var i = 1; i < rounds; i++)
            ticks.Add(new PassageLineTick(ready + (double)i / rounds * (trained - ready), true));
        if (!onePicture)
        {
            for (var i = 1; i < 4; i++)
                ticks.Add(new PassageLineTick(trained + i / 4d * (1d - trained), true));
        }

        var dots = new List<PassageLineDot>();
        // Each saved version sits at its round's end when the round is known, otherwise at the
        // current training share.
        foreach (var row in CheckpointRows)
        {
            var place = row.Epoch is { } epoch && TotalEpochs > 0
                ? Math.Clamp((double)epoch / TotalEpochs, 0d, 1d)
                : share;
            var lines = new List<string>(2)
            {
                row.Epoch is { } round
                    ? string.Create(CultureInfo.InvariantCulture, $"Saved in round {round}.")
                    : "Saved during training.",
            };
            if (CanShowVersionFolders) lines.Add("Press to show its file.");
            var title = row.Recommended
                ? string.Create(CultureInfo.InvariantCulture, $"Version {row.Number}, recommended")
                : string.Create(CultureInfo.InvariantCulture, $"Version {row.Number}");
            dots.Add(new PassageLineDot(ready + place * (trained - ready), row, new SetupTip(title, lines, null)));
        }

        // The stretch is the line's current section: 0 setup, 1 training, 2 comparison, 3 done; a
        // stopped run counts as in training only if it reached it.
        var stretch = done ? 3 : comparing ? 2 : trains || stopped && training ? 1 : 0;
        var labels = new List<PassageLineLabel>(4);
        // The first label names the active setup stage, or Stopped for a run that ended in setup,
        // and otherwise the section's general label.
        var readyName = stretch == 0 && setupIndex >= 0 ? setup[setupIndex]
            : stretch == 0 && stopped ? StoppedWordOnTheLine
            : rented ? GettingACardLabel : GettingReadyLabel;
        labels.Add(new PassageLineLabel(readyName, StateOf(0, stretch, failed), 0d, false, stretch == 0 ? 3 : 1,
            ReadyTip(setup, setupIndex, stretch > 0, rented)));
        // A run stopped in training names its share, so 0.42 reads "Stopped at 42%"; a paused one
        // reads Paused.
        var trainingName = stretch == 1 && stopped
            ? string.Create(CultureInfo.InvariantCulture, $"Stopped at {Math.Round(share * 100d, MidpointRounding.AwayFromZero)}%")
            : stretch == 1 && paused ? PausedWord : TrainingStage;
        labels.Add(new PassageLineLabel(trainingName, StateOf(1, stretch, failed), ready, false, stretch == 1 ? 3 : 1, TrainingTip()));
        // A stopped line ends after training, without the comparison or first-look labels.
        if (!stopped)
        {
            labels.Add(new PassageLineLabel(onePicture ? FirstPictureLabel : ComparisonLabel, StateOf(2, stretch, failed), trained, false,
                stretch == 2 ? 3 : 1,
                onePicture
                    ? new SetupTip(FirstPictureLabel, ["One picture with the version this run saved, made after training."], null)
                    : new SetupTip(ComparisonLabel, ["Twenty pictures: ten scenes from each of the two latest versions, made after training."], null)));
            labels.Add(new PassageLineLabel(FirstLookLabel, StateOf(3, stretch, failed), 1d, true, stretch == 3 ? 3 : 2, EndTip()));
        }

        var figures = new List<PassageLineFigure>(2);
        // At most one head figure: the percent while training, the model bytes during setup, or
        // the picture count while comparing.
        if (stretch == 1 && !stopped && PercentText is { } percent)
        {
            figures.Add(new PassageLineFigure(percent, head, false, PassageLineAlign.Centre, HeadTip(trains, stopped)));
        }
        else if (stretch == 0 && ModelBytesText is { } bytes)
        {
            figures.Add(new PassageLineFigure(bytes, head, false, PassageLineAlign.Centre, HeadTip(trains, stopped)));
        }
        else if (comparing && _comparisonPictureCurrent > 0)
        {
            figures.Add(new PassageLineFigure(
                string.Create(CultureInfo.InvariantCulture, $"{Math.Min(_comparisonPictureCurrent, total)} of {total}"),
                head, false, PassageLineAlign.Centre, HeadTip(trains, stopped)));
        }
        // The finish figure shows only on a live line, not once stopped or in the completion
        // state.
        if (!stopped && !AwaitingCeremonyContinue) figures.Add(FinishFigure(trained));

        return new PassageLineModel(ready, trained, head, headKind, stopped, ticks, dots, labels, figures,
            HeadTip(trains, stopped), done, ModelPrefetch.IsVisible && !ModelPrefetch.IsReady, EndTip(),
            SpokenLine(readyName, trainingName, trains, stopped, comparing, done));
    }

    /// <summary>
    /// The first argument is the label's section and the second the current one: earlier sections
    /// are done, later ones ahead, and the current one failed or current.
    /// </summary>
    private static PassageLineLabelState StateOf(int stretch, int current, bool failed) =>
        stretch < current ? PassageLineLabelState.Done
        : stretch > current ? PassageLineLabelState.Ahead
        : failed ? PassageLineLabelState.Failed : PassageLineLabelState.Current;

    /// <summary>The setup stages before training: the ledger's rows, or the known stages when it has none.</summary>
    private string[] SetupStages(bool rented)
    {
        // Setup comes from the ledger's rows without the training and comparison rows, so an extra
        // stage the ledger added counts as setup; with no rows the fixed table is used.
        var fromLedger = Ledger.Rows.Select(row => row.Title)
            .Where(title => !string.Equals(title, TrainingStage, StringComparison.Ordinal)
                && !string.Equals(title, MakingTheComparisonStage, StringComparison.Ordinal))
            .ToArray();
        if (fromLedger.Length != 0) return fromLedger;
        return (rented ? RentedStages : LocalStages)
            .Where(title => !string.Equals(title, TrainingStage, StringComparison.Ordinal))
            .ToArray();
    }

    private int SetupIndex(string[] setup)
    {
        // The ledger's active row wins over the stage text; -1 means neither is among the setup
        // stages.
        if (Ledger.Active?.Title is { } active) return Array.IndexOf(setup, active);
        return StageText is { } stage ? Array.IndexOf(setup, stage) : -1;
    }

    /// <summary>Whether training itself has been reached.</summary>
    private bool IsTraining() =>
        string.Equals(StageText, TrainingStage, StringComparison.Ordinal)
        || _trainPhase && StageText is null && _percent > 0
        || string.Equals(Ledger.Active?.Title, TrainingStage, StringComparison.Ordinal)
        || CurrentStep > 0
        || HasLearning;

    /// <summary>How much of training is done, from the steps or else the percent.</summary>
    private double TrainingShare()
    {
        // Steps win when both counts exist, so 300 of 1200 gives 0.25; otherwise the percent is
        // used, but only once training has been reached.
        if (CurrentStep > 0 && TotalSteps > 0) return Math.Clamp((double)CurrentStep / TotalSteps, 0d, 1d);
        return IsTraining() ? Math.Clamp(_percent / 100d, 0d, 1d) : 0d;
    }

    /// <summary>The finish figure: the expected end once there is a card or trainer estimate, otherwise Timing or Paused.</summary>
    private PassageLineFigure FinishFigure(double at)
    {
        if (IsUserPaused || IsPaused)
        {
            return new PassageLineFigure(PausedWord, at, true, PassageLineAlign.Centre,
                new SetupTip(PausedWord, ["The finish is timed again when the run resumes."], null));
        }
        // A clock time shows only for a card-table or trainer estimate still in the future; the
        // local plan and passed estimates read Timing.
        if ((_arrivalSource is ArrivalSource.CardTable or ArrivalSource.Trainer)
            && FirstLightArrival is { } arrival && arrival > _clock.GetUtcNow())
        {
            var clock = ArrivalClock(arrival);
            var lines = new List<string>(1);
            // The remaining text is capitalised and ended, so "under a minute" becomes "Under a
            // minute left."
            if (RemainingText is { } remaining)
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"{char.ToUpperInvariant(remaining[0])}{remaining[1..]} left."));
            return new PassageLineFigure(clock, at, false, PassageLineAlign.Centre,
                new SetupTip(string.Create(CultureInfo.InvariantCulture, $"Training ends around {clock}"), lines,
                    RunsOnARentedGpu
                        ? "Timed from the rented card's own pace; it moves if the pace does."
                        : "Timed from this run's own pace; it moves if the pace does."));
        }
        return new PassageLineFigure(TimingWord, at, true, PassageLineAlign.Centre,
            new SetupTip(TimingWord, ["The finish is timed once training has a pace of its own."], null));
    }

    private string ArrivalClock(DateTimeOffset arrival) =>
        TimeZoneInfo.ConvertTime(arrival, _clock.LocalTimeZone).ToString("h:mm tt", CultureInfo.InvariantCulture).ToLowerInvariant();

    /// <summary>The tooltip for the line's head.</summary>
    private SetupTip HeadTip(bool training, bool stopped)
    {
        var where = WhereLine();
        // In the completion state the head describes the pictures; otherwise stopped, paused,
        // training and setup are checked in that order.
        if (AwaitingCeremonyContinue)
        {
            var total = PictureTotal();
            if (total == 1)
                return new SetupTip("The first picture", [_firstLookPrepComplete ? "Made." : "Being made."], null);
            return new SetupTip(
                string.Create(CultureInfo.InvariantCulture, $"Picture {Math.Clamp(_comparisonPictureCurrent, 1, total)} of {total}"),
                [ComparisonProgressFraction ?? "Being made."], null);
        }
        if (stopped)
        {
            return new SetupTip(
                string.Create(CultureInfo.InvariantCulture, $"Stopped at {Math.Round(TrainingShare() * 100d, MidpointRounding.AwayFromZero)}%"),
                where is null ? [] : [where], null);
        }
        if (IsUserPaused || IsPaused)
        {
            return new SetupTip(PercentText is { } pausedAt ? "Paused at " + pausedAt : PausedWord,
                [where is not null ? where + " Nothing is lost." : "Nothing is lost."], null);
        }
        if (training)
        {
            return new SetupTip(PercentText is { } percent ? "Training, " + percent : TrainingStage,
                where is null ? [] : [where], null);
        }
        // Before training the title names the active ledger row, then the stage text, then the
        // general getting-ready label.
        var stage = Ledger.Active?.Title ?? StageText ?? (RunsOnARentedGpu ? GettingACardLabel : GettingReadyLabel);
        if (RunsOnARentedGpu && RentedStateLine is { } state)
            return new SetupTip(stage, [state, "Training begins next."], null);
        return new SetupTip(stage, ["Training begins next."], null);
    }

    /// <summary>The step and round, as one sentence; null when neither is known.</summary>
    private string? WhereLine()
    {
        var parts = new List<string>(2);
        // Example: step 300 of 1,200 in round 2 of 4 reads "Step 300 of 1,200, round 2 of 4."
        if (StepText is { } step) parts.Add("Step " + step);
        if (EpochText is { } round) parts.Add("round " + round);
        return parts.Count == 0 ? null : string.Join(", ", parts) + ".";
    }

    private static SetupTip ReadyTip(string[] setup, int setupIndex, bool past, bool rented)
    {
        var lines = new List<string>(setup.Length);
        for (var i = 0; i < setup.Length; i++)
        {
            // Every stage reads done once setup is past; otherwise stages before the current one
            // are done, the current one under way and the rest to come, and with no current stage
            // all are to come.
            var state = past || setupIndex >= 0 && i < setupIndex ? "done"
                : i == setupIndex ? "under way" : "to come";
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{setup[i]}, {state}."));
        }
        return new SetupTip(rented ? GettingACardLabel : GettingReadyLabel, lines, null);
    }

    private SetupTip TrainingTip()
    {
        var lines = new List<string>(2);
        // Example: 4 rounds over 30 photographs reads "4 rounds over your 30 photographs.";
        // without a round count only the photographs are named.
        if (TotalEpochs > 0 && PhotographCount > 0)
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{EpochWord(TotalEpochs)} over your {PhotographCount} photographs."));
        else if (PhotographCount > 0)
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"Learning from your {PhotographCount} photographs."));
        if (WhereLine() is { } where) lines.Add(where);
        return new SetupTip(TrainingStage, lines, CheckpointRows.Count > 0 ? "Each dot is a version saved." : null);
    }

    private static string EpochWord(int epochs) =>
        epochs == 1 ? "One round" : string.Create(CultureInfo.InvariantCulture, $"{epochs} rounds");

    private SetupTip EndTip()
    {
        // Once the pictures are done the tip says how to open the first look, or that the first
        // scene failed; before that it says where the first look opens.
        var line = AwaitingCeremonyContinue && _firstLookPrepComplete
            ? ShowsFirstSceneFailure ? "The first scene could not be rendered." : "Ready. " + ContinueText + " opens it."
            : "It opens here when the pictures are made.";
        return new SetupTip("Your first look", [line],
            ModelPrefetch.IsVisible && !ModelPrefetch.IsReady ? "It waits for the picture model, still downloading." : null);
    }

    /// <summary>The line as one spoken sentence, for screen readers.</summary>
    private string SpokenLine(string readyName, string trainingName, bool training, bool stopped, bool comparing, bool done)
    {
        // Done reads the bar's sentence, which RefreshRun has already written, and comparing reads
        // the picture fraction.
        if (done) return RunSentence;
        if (comparing) return ComparisonProgressFraction ?? "Making the comparison.";
        if (stopped) return trainingName + ".";
        if (training || IsUserPaused || IsPaused)
        {
            // The finish figure decides the ending words, and Timing or Paused give "at a time not
            // yet known". Example: "Training, 43%. Training ends around 4:20 pm."
            var finish = FinishFigure(0d).Text;
            // Without a percent only the training name is spoken.
            if (PercentText is not { } percent) return trainingName + ".";
            var ends = string.Equals(finish, TimingWord, StringComparison.Ordinal)
                || string.Equals(finish, PausedWord, StringComparison.Ordinal)
                ? "at a time not yet known"
                : "around " + finish;
            return string.Create(CultureInfo.InvariantCulture, $"{trainingName}, {percent}. Training ends {ends}.");
        }
        return readyName + ".";
    }

    /// <summary>The device the card column shows: the rented card, or this machine's graphics card.</summary>
    private MachineDeviceViewModel NewRunCard(bool rented) => rented
        ? new MachineDeviceViewModel("rented", RentedTileName(), false, RentedDataCentre ?? string.Empty)
        : new MachineDeviceViewModel(MachineCopy.LocalAdapterId(0), "Graphics card", true, "");

    /// <summary>
    /// The confirmed card's name wins, then the short name of the requested card, then the generic
    /// rented device name.
    /// </summary>
    private string RentedTileName() =>
        RentedCardName ?? RentedRunCopy.ShortName(RentedRun.RequestedCard) ?? MachineCopy.RentedDeviceName(1);

    private void OnRunSampled(object? sender, SystemTelemetrySample sample)
    {
        // This machine's sampler measures nothing of a rented card
        if (RunsOnARentedGpu) return;
        // Marks that this run has real readings before the card takes the sample.
        _cardHasSampled = true;
        RunCard.Apply(sample, _clock.GetUtcNow());
        ReadTiles();
    }

    private void OnRunMachineChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When local sampling stops after it had readings, and the pictures after training are not
        // being made, the card is marked silent.
        if (e.PropertyName == nameof(PassageTelemetryViewModel.IsSampling) && Machine is { IsSampling: false } && _cardHasSampled
            && !AwaitingCeremonyContinue && !RunsOnARentedGpu)
        {
            RunCard.Silence();
            ReadTiles();
        }
    }

    /// <summary>Clears the run's tiles, so a new run does not show the previous run's devices.</summary>
    private void ClearRunTiles()
    {
        // Dropping the devices means the next read of RunCard builds one of the right kind for the
        // next run.
        _cardHasSampled = false;
        _trainPhase = false;
        _runCard = null;
        _runComputer = null;
        _runHost = null;
        OnPropertyChanged(nameof(RunCard));
        OnPropertyChanged(nameof(RunComputer));
        RefreshRun();
    }

    /// <summary>Applies the trainer's own device readings for a rented run.</summary>
    private void ApplyRentedReadings(JobProgress progress)
    {
        // The training phase flag is taken from any report that names a phase, compared
        // case-insensitively, before the rented check below.
        if (!string.IsNullOrEmpty(progress.Phase)) _trainPhase = string.Equals(progress.Phase, "train", StringComparison.OrdinalIgnoreCase);
        // Rented readings need a rented run and at least a GPU utilisation or memory figure.
        if (!RunsOnARentedGpu || (progress.GpuUtilPercent is null && progress.VramUsedMb is null)) return;
        // A local device built before the run was known to be rented is replaced rather than retitled
        if (_runCard is { IsLocal: true })
        {
            _runCard = null;
            _runComputer = null;
            _runHost = null;
            OnPropertyChanged(nameof(RunCard));
            OnPropertyChanged(nameof(RunComputer));
        }
        // Built here on the first rented readings, so RunCard and RunComputer raise for the new
        // device.
        if (_runCard is null)
        {
            _runCard = NewRunCard(true);
            OnPropertyChanged(nameof(RunCard));
            OnPropertyChanged(nameof(RunComputer));
        }
        // The trainer's figures are fed to the card as a telemetry sample stamped with this
        // screen's clock.
        _runCard.Apply(new SystemTelemetrySample(progress.GpuUtilPercent, progress.VramUsedMb, progress.VramTotalMb,
            progress.CpuPercent, progress.RamUsedMb, progress.RamTotalMb, progress.GpuTemperatureC,
            progress.GpuPowerDrawWatts, progress.GpuPowerLimitWatts,
            progress.GpuThermalThrottling, progress.GpuPowerCapThrottling), _clock.GetUtcNow());
    }

    /// <summary>Updates the device tiles' names and statuses.</summary>
    private void ReadTiles()
    {
        // The same swap as in ApplyRentedReadings, for a run that turned rented before any
        // readings arrived.
        if (RunsOnARentedGpu && _runCard is { IsLocal: true })
        {
            _runCard = null;
            _runComputer = null;
            _runHost = null;
            OnPropertyChanged(nameof(RunCard));
            OnPropertyChanged(nameof(RunComputer));
        }
        var card = RunCard;
        // Name and data centre are updated in place once known, keeping the device and its trace.
        if (RunsOnARentedGpu && !string.Equals(card.Name, RentedTileName(), StringComparison.Ordinal))
            card.Retitle(RentedTileName());
        if (RunsOnARentedGpu && RentedDataCentre is { } dataCentre
            && !string.Equals(card.Detail, dataCentre, StringComparison.Ordinal))
            card.Describe(dataCentre);
        card.Status = CardStatus(card);
        RunComputer.Read(ComputerStatus(), null);
    }

    private MachineStatus CardStatus(MachineDeviceViewModel card)
    {
        // Checked in order: stopped device or ended run, owner's pause (card reserved), completion
        // pictures, training, busy setup, no readings yet, then ready.
        if (card.HasStopped || RunIsOver && !AwaitingCeremonyContinue)
            return new MachineStatus(StoppedWordOnTheLine, MachineStatusMark.Spent);
        if (IsUserPaused)
            return new MachineStatus(ReservedWord, MachineStatusMark.Quiet);
        if (AwaitingCeremonyContinue)
            return _firstLookPrepComplete
                ? new MachineStatus("Ready", MachineStatusMark.Good)
                : new MachineStatus("Working", MachineStatusMark.Live);
        if (Activity.IsBusy && IsTraining())
            return new MachineStatus(TrainingStage, MachineStatusMark.Live);
        if (Activity.IsBusy)
            return new MachineStatus("Waiting", MachineStatusMark.Waiting);
        if (!card.IsReading || !_cardHasSampled)
            return new MachineStatus("No readings yet", MachineStatusMark.Waiting);
        return new MachineStatus("Ready", MachineStatusMark.Good);
    }

    private MachineStatus ComputerStatus()
    {
        // A rented run leaves this computer out of the work; a local one reads photographs while a
        // reading stage is the active ledger row.
        if (RunsOnARentedGpu)
            return new MachineStatus("Not doing this work", MachineStatusMark.Quiet);
        var reading = Activity.IsBusy && !IsTraining() && Ledger.Active is { } active
            && (string.Equals(active.Title, ReadingThePhotographsStage, StringComparison.Ordinal)
                || string.Equals(active.Title, ReadingTheCaptionsStage, StringComparison.Ordinal));
        return reading
            ? new MachineStatus("Reading photographs", MachineStatusMark.Live)
            : new MachineStatus("Ready", MachineStatusMark.Good);
    }

    public string? StatusFigure { get => _statusFigure; private set => SetProperty(ref _statusFigure, value); }
    public string StatusWord { get => _statusWord; private set => SetProperty(ref _statusWord, value); }
    public bool StatusIsFailed { get => _statusIsFailed; private set => SetProperty(ref _statusIsFailed, value); }
    public SetupTip? StatusTip { get => _statusTip; private set => SetProperty(ref _statusTip, value); }
    public bool ShowsReadyTime { get => _showsReadyTime; private set => SetProperty(ref _showsReadyTime, value); }
    public string? ReadyTime { get => _readyTime; private set => SetProperty(ref _readyTime, value); }
    public bool ReadyTimeIsWord { get => _readyTimeIsWord; private set => SetProperty(ref _readyTimeIsWord, value); }
    public SetupTip? ReadyTimeTip { get => _readyTimeTip; private set => SetProperty(ref _readyTimeTip, value); }

    public bool ShowsStateSentence => RunSentenceTone == RunSentenceTone.Quiet;

    /// <summary>What kind of sentence was just said.</summary>
    public RunSentenceMark SentenceMark
    {
        get => _sentenceMark;
        private set
        {
            if (SetProperty(ref _sentenceMark, value))
            {
                OnPropertyChanged(nameof(SentenceMarksInformation));
                OnPropertyChanged(nameof(SentenceMarksDone));
                OnPropertyChanged(nameof(SentenceMarksPaused));
            }
        }
    }
    public bool SentenceMarksInformation => SentenceMark == RunSentenceMark.Information;
    public bool SentenceMarksDone => SentenceMark == RunSentenceMark.Done;
    public bool SentenceMarksPaused => SentenceMark == RunSentenceMark.Paused;

    /// <summary>Needs worth showing right now, most serious first.</summary>
    public IReadOnlyList<RunFault> Faults { get => _faults; private set { if (!_faults.SequenceEqual(value)) { _faults = value; OnPropertyChanged(nameof(Faults)); OnPropertyChanged(nameof(ShowsFaults)); } } }
    public bool ShowsFaults => Faults.Count > 0;

    public bool ShowsStrip => ShowsRunBody && Strip != RunStrip.None;

    public bool ShowsTiles => ShowsRunBody && (ShowsErrorTile || ShowsMachineTiles);

    /// <summary>Writes the status figure and word, the ready time, and the sentence mark.</summary>
    private void ReadStatus()
    {
        var comparing = AwaitingCeremonyContinue && !_firstLookPrepComplete;
        var stopped = ReadsAsStopped();
        var training = IsTraining();
        var paused = !stopped && (IsUserPaused || IsPaused);
        // Failed means stopped with a stop notice reported, not merely ended.
        StatusIsFailed = stopped && HasStopped;
        if (AwaitingCeremonyContinue)
        {
            // The completion state reads 100%, with the comparison's own word while its pictures
            // are made.
            StatusFigure = "100%";
            StatusWord = comparing ? MakingTheComparisonStage : TrainingFinishedWord;
        }
        else if (stopped)
        {
            // A run stopped in training shows its share; one stopped in setup shows no figure.
            StatusFigure = !training ? null : string.Create(CultureInfo.InvariantCulture,
                $"{Math.Round(TrainingShare() * 100, MidpointRounding.AwayFromZero)}%");
            StatusWord = StoppedWordOnTheLine;
        }
        else if (paused || training)
        {
            StatusFigure = PercentText;
            StatusWord = paused ? PausedWord : TrainingStage;
        }
        else
        {
            StatusFigure = null;
            // Before training the word names the active ledger row, then the stage text, then the
            // general getting-ready label.
            StatusWord = Ledger.Active?.Title ?? StageText ?? (RunsOnARentedGpu ? GettingACardLabel : GettingReadyLabel);
        }
        var trains = !AwaitingCeremonyContinue && !stopped && training;
        StatusTip = HeadTip(trains, stopped);

        // The ready time hides once stopped or in the completion state; otherwise it mirrors the
        // finish figure, whose faintness marks a word rather than a clock time.
        var readyVisible = !stopped && !AwaitingCeremonyContinue;
        ShowsReadyTime = readyVisible;
        if (readyVisible)
        {
            var timing = FinishFigure(0);
            ReadyTime = timing.Text;
            ReadyTimeIsWord = timing.Faint;
            ReadyTimeTip = timing.Tip;
        }
        else
        {
            ReadyTime = null;
            ReadyTimeIsWord = false;
            ReadyTimeTip = null;
        }
        // Done only for a finished first look without failure; the paused mark is for the owner's
        // pause alone.
        SentenceMark = AwaitingCeremonyContinue && _firstLookPrepComplete && !ShowsFirstSceneFailure ? RunSentenceMark.Done
            : IsUserPaused && !stopped ? RunSentenceMark.Paused
            : RunSentenceMark.Information;

        // The mail step rides on the status pass, so it sees the same stopped and training reads.
        ReadTrainingMail(stopped, training);
    }

    // ---------------------------------------------------------------------
    //  The training mail
    // ---------------------------------------------------------------------

    /// <summary>Binds the run to its recorded training while it runs, and mails its end once: finished, or stopped with the owner's knowledge.</summary>
    private void ReadTrainingMail(bool stopped, bool reachedTraining)
    {
        // No mail without both a mailer and a record store.
        if (_email is null || _runs is null) return;
        var settled = RunIsOver || AwaitingCeremonyContinue || CrownStanding;
        // While live, the recorded job for this run is remembered; after a quiet stop with no job
        // found the old binding is dropped, and awaiting follows whether a job is bound.
        if (!settled && (Activity.IsBusy || reachedTraining))
        {
            if (ThisRunsTraining() is { } current) _mailedTraining = current;
            else if (_trainingStoppedQuietly) _mailedTraining = null;
            _trainingAwaitsJob = _mailedTraining is null;
            _trainingStoppedQuietly = false;
            return;
        }
        // At settle, a run still awaiting its job takes whatever the store names now.
        if (settled) SettleTrainingWait();
        if (_mailedTraining is not { } training)
        {
            if (settled) _ownerAskedToStop = false;
            return;
        }
        // A finished run mails once as finished; the binding is cleared so later passes send
        // nothing.
        if (AwaitingCeremonyContinue)
        {
            _mailedTraining = null;
            _ownerAskedToStop = false;
            _email.TrainingEnded(training, true);
            return;
        }
        // A stop mails once as stopped when a stop notice exists or the owner pressed Stop.
        if (stopped && (HasStopped || _ownerAskedToStop))
        {
            _mailedTraining = null;
            _ownerAskedToStop = false;
            _email.TrainingEnded(training, false);
            return;
        }
        // Any other stop waits with the binding kept, in case a stop notice follows; a later live
        // pass can then drop it.
        if (stopped) _trainingStoppedQuietly = true;
    }

    /// <summary>Remembers the training recorded before this run, so that record is not taken for this run's.</summary>
    private void MarkTrainingBegan()
    {
        // The job recorded now belongs to an earlier run; ThisRunsTraining ignores it until
        // something newer is recorded.
        _trainingBefore = _runs?.Current?.JobId;
        _mailedTraining = null;
        _trainingStoppedQuietly = false;
        _ownerAskedToStop = false;
        _trainingAwaitsJob = true;
    }

    /// <summary>The recorded training, unless it is still the one recorded before this run began.</summary>
    private JobId? ThisRunsTraining()
    {
        var last = _runs?.Current;
        // While awaiting, a record still naming the earlier job counts as none.
        if (last is null || (_trainingAwaitsJob && _trainingBefore is { } before && last.JobId == before)) return null;
        return last.JobId;
    }

    private void OnTrainingRecordChanged(object? sender, EventArgs e)
    {
        var dispatcher = _dispatcher;
        // The store may raise its change off the UI thread; then the take is posted to the
        // dispatcher.
        if (dispatcher is { } d && !d.CheckAccess())
        {
            d.Post(TakeRecordedTraining);
            return;
        }
        TakeRecordedTraining();
    }

    /// <summary>Ends the wait for this run's recorded training, taking it if it is there.</summary>
    private void SettleTrainingWait()
    {
        // A job found now is bound only if none was bound yet; either way the wait and the
        // baseline end.
        if (_trainingAwaitsJob && _mailedTraining is null && ThisRunsTraining() is { } remembered)
            _mailedTraining = remembered;
        _trainingAwaitsJob = false;
        _trainingBefore = null;
    }

    /// <summary>Takes this run's training once the record names it.</summary>
    private void TakeRecordedTraining()
    {
        // Ignored after disposal and once the job is known.
        if (_disposed || !_trainingAwaitsJob) return;
        if (ThisRunsTraining() is not { } current) return;
        _mailedTraining = current;
        _trainingAwaitsJob = false;
    }

    /// <summary>The sentence when it is not quiet, a repair's confirmation, the battery warning, and a failed pause or wake.</summary>
    private List<RunFault> ReadFaults()
    {
        var faults = new List<RunFault>(3);
        // Order: a sentence that is not quiet, a repair confirmation, the battery warning, then a
        // failed pause or wake.
        if (RunSentenceTone != RunSentenceTone.Quiet) faults.Add(SentenceAsFault());
        if (HasStopped && ToolsRepairedNote is { } repaired)
            faults.Add(new RunFault(MessageSeverity.Success, null, repaired, null, null));
        if (RunSentenceNoteIsWarn && RunSentenceNote is { } note)
            faults.Add(new RunFault(MessageSeverity.Caution, null, note, null, null));
        if (PauseFailureNotice is { } failure)
            faults.Add(new RunFault(MessageSeverity.Error, null, failure, null, null));
        return faults;
    }

    private RunFault SentenceAsFault()
    {
        // The Cloud GPU link goes only where it can help: a credit hold whose reason is the
        // sentence, or the no-card-free warning.
        var link = _cloudGpu is not null ? "Open Cloud GPU" : null;
        if (IsPaused && IsCreditPaused && string.Equals(RunSentence, PauseReason, StringComparison.Ordinal))
        {
            return new RunFault(MessageSeverity.Caution, null, RunSentence,
                ShowsCreditPauseLink ? link : null, ShowsCreditPauseLink ? OpenCloudGpuCommand : null);
        }
        if (RunSentenceTone == RunSentenceTone.Warn)
        {
            return new RunFault(MessageSeverity.Caution, null, RunSentence,
                ShowsNoCardFreeLink ? link : null, ShowsNoCardFreeLink ? OpenCloudGpuCommand : null);
        }
        // An error sentence with a note that is not a warning becomes a titled fault with the note
        // as its text; otherwise the sentence stands alone.
        if (RunSentenceNote is not { } note || RunSentenceNoteIsWarn)
            return new RunFault(MessageSeverity.Error, null, RunSentence, null, null);
        return new RunFault(MessageSeverity.Error, RunSentence, note, null, null);
    }
}
