/*
 * Holds the state and the wording of a view model for making a new likeness: its name and parts,
 * the photograph set as it arrives and is prepared, the consents, where training runs, and a
 * Calletec Cloud run being followed. Fields marked [ObservableProperty] are turned by the
 * CommunityToolkit.Mvvm source generator into bindable properties, which is why the class is
 * partial. Setting one raises PropertyChanged for itself and for every property named in its
 * NotifyPropertyChangedFor attributes, and tells every command named in NotifyCanExecuteChangedFor
 * to re-query whether it can run. The readonly fields are services fixed at construction; the
 * other fields hold state and service references that can be replaced later, among them
 * cancellation sources and timers, which fits the class also implementing IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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
using DradeDor.Sections.Library;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Retirement;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Core.Cloud;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.RunPod;
using Calletec.Runtime.Resolution;
using Calletec.Worker.Safeguards;

using DradeDor.Viewer;
using DradeDor.Wizard.Steps;

using ICloudGpuSurface = DradeDor.Navigation.ICloudGpuSurface;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, WindowRecording.IWindowRecordingHost
{
    /// <summary>
    /// Public const values are copied into every assembly that reads them when that assembly is
    /// compiled, so a change to this or any other public const reaches other assemblies only after
    /// they are rebuilt; internal consts are visible only inside this assembly.
    /// </summary>
    public const string DragTip = "Or drag photographs in from your computer or a web page.";
    /// <summary>
    /// Nullable, so it starts as null rather than 0; a null value keeps "not known yet" apart from
    /// a known capacity of zero rows.
    /// </summary>
    private int? _rowCapacity;
    private int _scrolledPast;
    /// <summary>
    /// Medium and full-body wordings of one sentence; they differ only in the kind of shot named.
    /// </summary>
    internal const string MediumStartConsequence = "Starting now trains a likeness with fewer medium shots than the target.";
    internal const string FullBodyStartConsequence = "Starting now trains a likeness with fewer full-body shots than the target.";
    /// <summary>
    /// Singular and plural wordings of one remedy ("its"/"their", "it"/"them"); whoever shows them
    /// has to choose by the number of photographs concerned.
    /// </summary>
    internal const string MissingRemedyOne = "Choose its folder again to bring it back, or remove it.";
    internal const string MissingRemedyMany = "Choose their folder again to bring them back, or remove them.";
    internal const string NothingUsableRemedy = "It trains on sharp, large photographs that each show one face clearly.";
    private const string ResolutionCriterion = "resolution";

    /// <summary>
    /// Plain generated property: a change raises PropertyChanged for SmallArrivalNotice alone, and
    /// setting it to the string it already holds raises nothing, because the generated setter skips
    /// values equal by EqualityComparer&lt;string&gt;.Default.
    /// </summary>
    [ObservableProperty]
    private string _smallArrivalNotice;

    /// <summary>
    /// ReplyLine is named here, on PreparationNotice and on ChoiceRefusal, so a change to any of
    /// the three makes bindings read ReplyLine again; a new field that ReplyLine reads needs the
    /// same attribute or the line goes stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplyLine))]
    private string _arrivalNotice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplyLine))]
    private string _preparationNotice;

    /// <summary>
    /// Setting IsImporting raises PropertyChanged for every property listed below and re-queries
    /// CanExecute on every command listed, so buttons that add, remove, clear, reset or start are
    /// re-evaluated the moment an import begins or ends. Any new property or command whose answer
    /// depends on IsImporting must be added to these lists; otherwise its binding keeps the value
    /// it had before the import state changed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChooseFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddPhotographsCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToRemoveMissingCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToRemoveUnusableCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToRemoveMarkedCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToClearAndStartAgainCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmSweepCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveTileFromSetCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextMarkCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextFavouriteCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToResetToCalletecsPicksCommand))]
    [NotifyPropertyChangedFor(nameof(CanResetToCalletecsPicks))]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyPropertyChangedFor(nameof(StartRefusal))]
    [NotifyPropertyChangedFor(nameof(StartFirstReason))]
    [NotifyPropertyChangedFor(nameof(ShowStartRefusal))]
    [NotifyPropertyChangedFor(nameof(ShowNameNote))]
    [NotifyPropertyChangedFor(nameof(ShowNameAdvice))]
    [NotifyPropertyChangedFor(nameof(PreparingLine))]
    [NotifyPropertyChangedFor(nameof(PreparingLineShort))]
    [NotifyPropertyChangedFor(nameof(ShowPreparingLine))]
    [NotifyPropertyChangedFor(nameof(ShowEstimate))]
    [NotifyPropertyChangedFor(nameof(ShowAdvice))]
    [NotifyPropertyChangedFor(nameof(HasFilters))]
    [NotifyPropertyChangedFor(nameof(HasShotFacets))]
    [NotifyPropertyChangedFor(nameof(HasFacingFacets))]
    [NotifyPropertyChangedFor(nameof(HasCheckFacets))]
    [NotifyPropertyChangedFor(nameof(CanClear))]
    [NotifyPropertyChangedFor(nameof(CanAskToRemoveMissing))]
    [NotifyPropertyChangedFor(nameof(CanAskToRemoveUnusable))]
    [NotifyPropertyChangedFor(nameof(CanAskToRemoveMarked))]
    [NotifyPropertyChangedFor(nameof(CanAskToClearAndStartAgain))]
    [NotifyPropertyChangedFor(nameof(CanTileContextFavourite))]
    [NotifyPropertyChangedFor(nameof(ShowRemovalActions))]
    [NotifyPropertyChangedFor(nameof(CanRemoveFromWalk))]
    [NotifyPropertyChangedFor(nameof(CanAcceptPhotographs))]
    [NotifyPropertyChangedFor(nameof(ShowsChooseArriving))]
    [NotifyPropertyChangedFor(nameof(ShowsChooseDropZone))]
    private bool _isImporting;

    /// <summary>
    /// Long and short wording of one notice; IsImporting notifies both PreparingLine and
    /// PreparingLineShort.
    /// </summary>
    internal const string PreparingNotice = "Training can start when the photographs are ready.";
    internal const string PreparingNoticeShort = "When ready.";

    /// <summary>
    /// Any different double, however close, counts as a change, so each new percentage raises three
    /// PropertyChanged events: ImportPercent, ImportReading and ImportHasFigure. Writing the same
    /// value again raises none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportReading))]
    [NotifyPropertyChangedFor(nameof(ImportHasFigure))]
    private double _importPercent;

    /// <summary>
    /// Being nullable keeps "no count" apart from a count of zero; ArrivingLine is re-read on every
    /// change, including a change to or from null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ArrivingLine))]
    private int? _arrivingCount;

    internal const string ArrivingUncountedLine = "Photographs on the way.";
    internal const string ExaminingPhrase = "Examining the photographs.";
    internal const string PreparingPhrase = "Preparing the photographs.";
    internal const string FetchRemedy = "Save it to this computer, then drag the file in.";

    /// <summary>
    /// ImportMessage, ImportFailure and ImportOutcome notify only themselves; nothing else is
    /// recomputed when they change.
    /// </summary>
    [ObservableProperty]
    private string _importMessage;

    [ObservableProperty]
    private string _importFailure;

    [ObservableProperty]
    private string _importOutcome;

    /// <summary>
    /// Plain fields such as this one raise no PropertyChanged when written; a bound property that
    /// reads one must be raised by hand after the write, or the screen keeps the old value.
    /// </summary>
    private string _arrivalLead;
    private string _arrivalLeadFor;
    internal const string PreparationStoppedPhrase = "Stopped. The photographs are in the set, and what was already prepared is kept.";
    internal const string PreparationDriveFullReason = "The drive Calletec keeps its work on is full, so these photographs were added but not prepared. Free some space on it, and they are prepared with the next photographs you add.";
    public const string ResetPhrase = "Reset";
    public const string ResetTip = "Puts back the photographs Calletec picked. Asks first.";
    public const string ResetHeading = "Go back to Calletec's picks?";
    public const string ResetQuestion = "The photographs you ticked or unticked go back to Calletec's choice. Photographs you removed stay removed, and your corrections, marks and favourites stay as they are.";
    public const string ResetConfirmLabel = "Go back to Calletec's picks";
    public const string ResetCancelLabel = "Keep my picks";
    private bool _ticksDifferFromPicks;
    /// <summary>
    /// A nullable tuple: null until a set of picks is stored. Its four elements are unnamed, so
    /// they are reached as Item1 to Item4 in declaration order: candidate list, targets, outcome,
    /// string set.
    /// </summary>
    private (List<AutoSelectCandidate>, ReadinessTargets, AutoSelectOutcome, HashSet<string>)? _lastPicks;
    public const string ChooseFolderPhrase = "Choose folder";
    public const string AddPhotographsPhrase = "Add photographs";
    private bool _isDragOver;
    private string _lastExamineFolder;
    /// <summary>
    /// IReadOnlyList only stops writes through this reference; the list behind it can still change
    /// if some other holder treats it as a mutable list.
    /// </summary>
    private IReadOnlyList<string> _lastExaminePaths;
    public const string StopImportPhrase = "Stop";
    internal const string StoppedPhrase = "Stopped. The photographs already read are kept.";
    internal const string StoppedBeforeAnyReadPhrase = "Stopped before any photograph was read.";
    private bool _canStopImport;
    /// <summary>
    /// A CancellationTokenSource stays cancelled once Cancel is called, so a new run needs a new
    /// source (or a successful TryReset); the source is IDisposable, so each one replaced should be
    /// disposed.
    /// </summary>
    private CancellationTokenSource _importStop;
    internal const string PhotographsNotChosenCopy = "The photographs could not be chosen.";
    internal const string AddPhotographsTitle = "Choose photographs";
    internal const string NothingToPastePhrase = "Copy a photograph, then paste it here.";
    /// <summary>
    /// Private const, fixed at compile time and not visible outside this class.
    /// </summary>
    private const string PastedStem = "pasted";
    internal const string NothingInTheDropPhrase = "Nothing in that drop could be read as a photograph.";
    private bool _cloudTrainDelivered;
    private ICalletecCloudJobEstimator _calletecEstimator;
    private CalletecCloudEstimate _cloudTrainEstimate;
    private string _cloudTrainAdviceLine;
    private string _cloudTrainLiveLine;
    /// <summary>
    /// In C#'s default unchecked context an increment past int.MaxValue wraps to int.MinValue
    /// instead of throwing; the same holds for the other int generation counters below.
    /// </summary>
    private int _cloudTrainEstimateGeneration;
    /// <summary>
    /// A DateTimeOffset that is never assigned holds default(DateTimeOffset), the type's minimum
    /// value, not the current time; _cloudTrainSince starts the same way.
    /// </summary>
    private DateTimeOffset _cloudTrainPressedAt;
    private DateTimeOffset _cloudTrainSince;
    private bool _cloudTrainSeenHeld;
    internal const string CloudTrainHeldPastCeilingCopy = "No machine came free on Calletec Cloud in time, so this training was not started. No credits were spent, and you can press Start training again.";
    public const string UploadConsentAccount = "local";
    private IUploadAgreementStore _agreements;
    private ICalletecTrainingSetupChoice _trainingSetupChoice;
    private ICalletecCloudSession _calletecCloudSession;
    /// <summary>
    /// Plain bools like this one start as false; they are not observable, so flipping one tells no
    /// binding.
    /// </summary>
    private bool _restoringAgreement;
    private bool _startingANewLikeness;
    private CloudAgreementAcceptance _agreedWith;
    public const string UploadAgreementNotWithdrawnLine = "The change was not saved, so the agreement still stands. Calletec could not write its record on this computer.";
    public const string UploadAgreementNotRecordedLine = "The agreement was not saved, so the box is unticked. Calletec could not write its record on this computer.";
    public const string PhotographActionsAgreementHint = "Tick the agreement above to add photographs.";
    public const string PhotographActionsConsentHint = "Tick the consent box above to add photographs.";
    public const string PhotographActionsBothHint = "Tick both boxes above to add photographs.";
    internal const string PicturedConsentAcceptanceRefusal = "Tick the consent box before a photograph is accepted.";
    public const string ConsentCardHeading = "Before you add photographs";
    public const string ConsentCardLine = "Two ticks, given once for this likeness.";
    public const string ConsentCardLineOneTick = "One tick, given once for this likeness.";
    public const string AgreementHalfHeading = "Your agreement";
    private bool _consentOpened;
    private TrainingAgeScreen _ageScreen;
    private IDataRootStore _dataRoot;
    private IPhotographReader _photographReader;
    /// <summary>
    /// Another cancellation source; the same rules apply as for _importStop: it stays cancelled
    /// once cancelled and it is disposable.
    /// </summary>
    private CancellationTokenSource _ageCheckStop;
    /// <summary>
    /// Readonly fields from here to _photographTools can be assigned only in a constructor or
    /// initializer, so these services stay the same for the instance's life; _technicalRecord,
    /// declared without readonly, can be swapped later.
    /// </summary>
    private readonly IWizardProjectDraft _draft;
    private readonly IProjectImportService _import;
    private readonly IThumbnailLoader _thumbnails;
    private readonly IUiDispatcher _dispatcher;
    private readonly IImageViewer _viewer;
    private readonly IDatasetPreparer _preparer;
    private readonly IEntitlementWatch _entitlements;
    private readonly IDatasetFixService _fixer;
    private readonly ICropCopyService _cropper;
    private readonly IRunAsked _runAsked;
    /// <summary>
    /// Readonly fixes the reference only; the service behind it keeps whatever state it holds.
    /// </summary>
    private readonly IPhotographIntake _intake;
    private readonly IPhotographPicker _picker;
    private readonly IPhotographClipboard _clipboard;
    private readonly IPhotographFetch _fetch;
    private readonly ILikenessIdentityStore _identities;
    private readonly INoticeBox _notice;
    /// <summary>
    /// Time is read through TimeProvider rather than DateTimeOffset.Now, so whichever provider is
    /// passed in decides what "now" is and when timers it creates fire.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Held as a factory delegate, not an instance, so the object is got each time the delegate is
    /// invoked rather than once at construction.
    /// </summary>
    private readonly Func<ISettingsMaintenance> _photographTools;
    private ITechnicalRecord _technicalRecord;
    private bool _photographToolsInstalling;
    private TrainingPlan _plan;
    /// <summary>
    /// Readonly fixes which HashSet is held, not its contents: entries can still be added and
    /// removed, and duplicates are ignored by Add, which returns false.
    /// </summary>
    private readonly HashSet<string> _unprepared;
    private bool _draftAsFoundHasBeenOffered;
    private NoticeViewModel _latchedBox;
    private bool _disposed;
    private bool _syncPending;
    private bool _anythingCanTrain;
    /// <summary>
    /// An ITimer, the kind TimeProvider.CreateTimer hands back; it is disposable, and disposing it
    /// stops further callbacks.
    /// </summary>
    private ITimer _recaptionTimer;
    private bool _recaptionDue;
    /// <summary>
    /// A plain int, not an Interlocked-backed counter; compare it against MaxConcurrentDecodes when
    /// reasoning about how many decodes are running.
    /// </summary>
    private int _decodesInFlight;
    private bool _pumping;
    private bool _holdingPictures;
    private int _kindsInTheSet;
    private int _facingsInTheSet;
    private bool _shotRowAsTheArrivalFoundIt;
    private bool _facingRowAsTheArrivalFoundIt;
    /// <summary>
    /// Both catalogues are readonly references to read-only lists, so the set of filter options
    /// offered is fixed once the instance is built.
    /// </summary>
    private readonly IReadOnlyList<NewLikenessFilterOption> _shotCatalogue;
    private readonly IReadOnlyList<NewLikenessFilterOption> _facingCatalogue;
    private NewLikenessFilterOption _selectedShot;
    private NewLikenessFilterOption _selectedFacing;
    private bool _reconcilingRows;
    /// <summary>
    /// IReadOnlyDictionary exposes lookups only; TryGetValue is the way to read a key that may be
    /// missing, since the indexer throws KeyNotFoundException.
    /// </summary>
    private IReadOnlyDictionary<string, SelectionDetail> _reasons;
    private IReadOnlyDictionary<string, int> _lookalikes;
    private string _phase;
    private IRetirementService _retirement;
    private string _deletingRunFilesOf;
    private string _renamingId;
    private readonly IRemoteExecutionChoiceStore _executionChoice;
    private readonly IComputeIntentStore _computeIntent;
    private readonly IModelPresence _stagedModels;
    /// <summary>
    /// Another factory delegate: the resolver is got when invoked, not held ready from
    /// construction.
    /// </summary>
    private readonly Func<IRuntimeResolver> _runtimeResolver;
    private readonly ILikenessLibrary _likenessLibrary;
    private readonly IProviderKeyStore _providerKeys;
    private readonly ICloudGpuProviderChoiceStore _providerChoice;
    /// <summary>
    /// A readonly bool, so whether this machine can host CUDA is decided once per instance; a
    /// change on the machine is not seen until a new instance is built.
    /// </summary>
    private readonly bool _machineCanHostCuda;
    /// <summary>
    /// Readonly command objects: bindings that subscribed to their CanExecuteChanged stay
    /// subscribed, because the objects are never replaced.
    /// </summary>
    private readonly RelayCommand _openCloudGpuCommand;
    private readonly RelayCommand _openSettingsCommand;
    private ICloudGpuSurface _cloudGpuSurface;
    private ISettingsSurface _settingsSurface;
    private RemoteExecutionChoice _switchPosition;
    private WhereTrainingRunsSide _thisComputerSide;
    private WhereTrainingRunsSide _cloudSide;
    /// <summary>
    /// An array reference; its length is fixed once created, but its elements can be overwritten in
    /// place.
    /// </summary>
    private WhereTrainingRunsSide[] _bothSideCards;
    public const string CheckRowLabel = "Checks";
    public const string CheckRowHelp = "Each shows the photographs that miss that check.";
    private NewLikenessFilterOption _selectedCheck;
    private bool _checkRowAsLastSettled;

    /// <summary>
    /// Plain generated property with no dependants: opening or closing the filter notifies only
    /// IsFilterOpen.
    /// </summary>
    [ObservableProperty]
    private bool _isFilterOpen;

    public const string ClearLabel = "Clear";
    public const string KindRowLabel = "Kind";
    public const string FacingRowLabel = "Facing";
    public const string SubjectRowLabel = "Subject";
    public const string OrderRowLabel = "Order";
    public const string SizeRowLabel = "Size";
    public const string OrderingLabel = "Best first";
    public const string NeedsWorkOrderingLabel = "Needs work";
    public const string FileNameOrderingLabel = "File name";
    /// <summary>
    /// EveryShotLabel reads "All" while EveryFacingLabel reads "Any"; AllResultsLabel is also
    /// "All", so text alone does not tell those two apart.
    /// </summary>
    internal const string EveryShotLabel = "All";
    internal const string EveryFacingLabel = "Any";
    private CloudGpuViewModel _calletecCloudGpu;
    private ICalletecCloudJobStarter _calletecJobStarter;
    private bool _cloudTrainInFlight;
    private bool _cloudTrainAsking;
    /// <summary>
    /// Typed only as IDisposable, so the one thing this class can do with what it holds is dispose
    /// it.
    /// </summary>
    private IDisposable _cloudTrainHold;
    private CalletecCloudTrainings _cloudTrainings;
    private CalletecCloudTrainWatch _shownCloudTrain;
    private bool _cloudTrainPressing;
    private string _cloudTrainTakingUp;
    /// <summary>
    /// Typed as object, so anything stored here must be cast back to its real type before use.
    /// </summary>
    private object _cloudTrainFailureBox;
    private string _cloudTrainStatus;
    private ICalletecCloudJobJournal _cloudJobs;
    private string _cloudTrainJobId;
    private bool _cloudTrainStartedHere;
    private bool _cloudTrainPressed;
    private IProjectDocumentStore _projectDocuments;
    private string _cloudTrainProjectFolder;
    private bool _lastTrainAskedForCalletecCloud;
    private bool _saidCalletecCloudUnavailable;
    /// <summary>
    /// Internal, so other assemblies can't read it; the count of unanswered reads is in the same
    /// units as whatever is compared against it.
    /// </summary>
    internal const int CalletecCloudUnansweredReadsLimit = 12;
    private string _lastShownCloudTrainJobId;
    /// <summary>
    /// Filled positionally by string.Format: "{0}" takes the first argument and "{1}" the second; a
    /// call with fewer than two arguments throws FormatException.
    /// </summary>
    internal const string OtherLikenessEndFormat = "For {0}: {1}";
    public const string StopCloudTrainLabel = "Stop training";
    private CalletecCloudOptInViewModel _watchedBalance;
    internal const string NoCreditsStartRefusal = "A Calletec Cloud run can't start with 0 credits. Buy credits on Cloud GPU.";
    internal const string NoCreditsNotNow = "Not now";
    internal const string BuyCreditsCouldNotOpenCopy = "Calletec could not open the checkout, so nothing was charged. Open Cloud GPU to see your credits and try again.";
    internal const string CloudStartFailedCopy = "Training could not be started on Calletec Cloud. Nothing has been lost, and you can press Start training again.";
    internal const string CloudTrainNotListedCopy = "The likeness arrived from Calletec Cloud, but Calletec could not add it to your likenesses. Press Start training to try again. It is not trained again.";
    internal const string CloudTrainNotALikenessCopy = "Calletec Cloud finished this training, but what it sent back is not a likeness, so it was not added to your likenesses.";
    public const string CloudTrainStartedCopy = "Training started on Calletec Cloud.";
    internal const string CloudTrainStartingCopy = "Starting the training on Calletec Cloud.";
    internal const string CloudTrainFinishedCopy = "Calletec Cloud finished this training.";
    internal const string CloudTrainUnansweredCopy = "Calletec Cloud has not answered about this training for a minute, so it may still be running. Press Start training to check on it. It is not started again.";
    internal const string CloudTrainResumedCopy = "Calletec Cloud is still running the training started earlier. Calletec is watching it again.";
    internal const string CloudTrainStoppedCopy = "The training on Calletec Cloud was stopped. Cloud GPU shows your credits.";
    internal const string CloudTrainStopUnconfirmedCopy = "Calletec asked Calletec Cloud to stop this training and has not heard back. It ends on its own when its time runs out.";
    internal const string CloudTrainUnknownCopy = "Calletec Cloud has no record of this training any more, so it is no longer shown here. Cloud GPU shows your credits.";
    internal const string CloudTrainCancelledCopy = "Calletec Cloud cancelled this training. Cloud GPU shows your credits.";
    internal const string CloudTrainFailedCopy = "Calletec Cloud could not finish this training. No credits were spent, and you can press Start training again.";
    internal const string CloudTrainExpiredCopy = "Calletec Cloud ran out of time on this training. Its credits were spent on the time it ran. You can press Start training again.";
    internal const string CloudTrainFailedUnknownCopy = "Calletec Cloud could not finish this training. Cloud GPU shows your credits. You can press Start training again.";
    internal const string CloudTrainDeliveryFailedCopy = "The likeness did not arrive from Calletec Cloud. Its credits are held for now and come back within 30 minutes. You can press Start training again.";
    internal const string CloudTrainCostDeclinedCopy = "The training was not started. No credits were spent.";
    internal const string CloudTrainCostUnknownCopy = "Calletec Cloud did not say what this training costs, so it was not started. No credits were spent, and you can press Start training again.";
    internal const string TrainCostAct = "Start training";
    internal const string TrainCostWhat = "This training";
    /// <summary>
    /// The name wording elsewhere in this class spells the limit out in words ("Three letters or
    /// more", "three letters or more"), so a change here leaves NameNote, NameItReason,
    /// NameAbsentRefusal and NameTooShortRefusal saying three until they are edited too.
    /// </summary>
    public const int MinimumNameLength = 3;
    public const string NameFieldLabel = "Name";
    public const string NameNote = "Three letters or more.";
    public const string NameFieldTip = "A word of its own. It is the word that brings this face into a scene.";
    private string _tabName;
    private string _typedTrigger;
    internal const string GestureAnsweredHeading = "What that came to";
    internal const string GestureFailedHeading = "That did not go through";
    internal const string InstallPhotoToolsPhrase = "Install";
    internal const string InstallPhotoToolsHeading = "Install the photograph tools?";
    internal const string InstallPhotoToolsNotNow = "Not now";
    internal const string StartRefusedHeading = "Before Calletec can start";
    internal const string FavouriteQuestionHeading = "Before this run begins";
    private string _arrivalRider;
    public const string PartsQuestion = "What should this likeness have?";
    public const string PartsQuestionLine = "Tick one or both. You can add the other later.";
    public const string FirstStepNameHelp = "Each likeness needs a name of its own. Calletec uses it to bring the likeness into a scene.";
    public const string PicturesPartTitle = "Pictures";
    public const string PicturesPartLine = "Make pictures of the person in scenes you describe.";
    public const string VoicePartTitle = "Voice";
    public const string VoicePartLine = "Hear words you type, said in the person's voice.";
    public const string VoicePartNeed = "Needs one sentence read aloud";
    public const string VoicePartPermission = "Only your own voice, or the voice of someone who has given you permission.";
    public const string ComingSoonLabel = "Coming soon";
    public const string PartsFootLine = "More parts appear here as Calletec adds them. Settings, Features turns each one on or off.";
    /// <summary>
    /// Title and line are two parts of one note shown when a likeness has Voice and no Pictures,
    /// going by their wording.
    /// </summary>
    public const string VoiceOnlyNoteTitle = "No photographs needed.";
    public const string VoiceOnlyNote = "The age you attested when you set up Calletec covers a voice-only likeness.";
    public const string NextToPhotographsLabel = "Next: Your photographs";
    public const string NextToVoiceLabel = "Next: Your voice";
    public const string NextLabel = "Next";
    public const string TickAPartReason = "Tick at least one part.";
    public const string NameItReason = "Give it a name of three letters or more.";
    internal const string VoiceOnlyNotMadeRefusal = "Calletec could not read its record of your likenesses, so this likeness was not made. Allow it to read and write its settings folder, then press Next: Your voice again.";
    public const string VoiceOnlyLaterReason = "A voice-only likeness arrives with Voice's screens, in a later update.";
    internal const string PartsNotKeptRefusal = "This copy of Calletec cannot record which parts a likeness has, so this likeness was not started. Untick Voice to make a likeness with pictures only.";
    internal const string VoiceOnlyDraftNotSavedRefusal = "Calletec could not save the likeness on screen first, so this likeness was not made. Press Next: Your voice again. If this keeps happening, allow Calletec to write to its data folder.";
    internal const string VoiceOnlyConsentRefusal = "Calletec could not save the consent record for this likeness, so it was not made. A voice-only likeness stands on the attestation you gave when you set up Calletec.";
    private bool _onFirstStep;
    private string _voiceOnlyMade;
    private ILikenessRegistry _registry;
    private IReadOnlyList<NewLikenessPartCard> _partCards;
    private bool _applyingRecordedParts;
    /// <summary>
    /// A fixed kind string for a record; since it is a const, any saved data that carries it
    /// depends on the text staying the same.
    /// </summary>
    internal const string PhotographToolsRecordKind = "photograph-tools";
    internal const string PhotographToolsInstallFailedHeading = "The photograph tools did not install";
    internal const string TryInstallAgainPhrase = "Try again";
    internal const string PhotographToolsInstallDidNotFinish = "Installing the photograph tools did not finish.";
    private IPhotographToolsInstall _photoToolsWatch;
    private bool _showingPhotoToolsProgress;
    /// <summary>
    /// Cancellation source for the photograph tools; the same stays-cancelled and dispose rules
    /// apply as for the other sources.
    /// </summary>
    private CancellationTokenSource _photoToolsStop;
    public const string ClearAndStartAgainPhrase = "Clear and start again";
    public const string ClearAndStartAgainTip = "Removes every photograph from this set. Asks first.";

    /// <summary>
    /// Nullable: null reads as no sweep asked. Every change re-raises the open flags and the
    /// heading, question and both button labels, so a dialog built on them switches its whole text
    /// at once when a different sweep is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRemoveMissingOpen))]
    [NotifyPropertyChangedFor(nameof(IsSweepOpen))]
    [NotifyPropertyChangedFor(nameof(SweepHeading))]
    [NotifyPropertyChangedFor(nameof(SweepQuestion))]
    [NotifyPropertyChangedFor(nameof(SweepConfirmLabel))]
    [NotifyPropertyChangedFor(nameof(SweepCancelLabel))]
    private RemovalSweep? _sweepAsked;

    private readonly IGpuCatalogueFeed _gpuCatalogue;
    private readonly IDataCenterCatalogueFeed _dataCentres;
    private readonly IS3ApiPresence _s3Hosts;
    private readonly IRunPlaceChoiceStore _places;
    private readonly IRentedGpuChoiceStore _rentedGpu;
    /// <summary>
    /// Readonly, so the same placement reading object serves for the instance's whole life; any
    /// change shows only through its own state.
    /// </summary>
    private readonly RentedCardPlacementReading _placement;
    private RentedCardOption _selectedRentedCard;
    private GpuCatalogueReading _rentedCardsReading;
    private string _rentedCardsFailure;
    private string _rentedCardsPinRefusal;
    private bool _isReadingRentedCards;
    private string _rentedCardHeldForAPick;
    /// <summary>
    /// Not readonly, so the credit figure held can be replaced whenever a fresh one is read.
    /// </summary>
    private RunPodCredit _credit;
    private IRelayCommand _addRentedCreditCommand;
    /// <summary>
    /// Another int generation counter, with the same wrap-around past int.MaxValue.
    /// </summary>
    private int _rentedCardsGeneration;
    public const string AllResultsLabel = "All";
    public const string WillTrainResultLabel = "Will train";
    public const string SetAsideResultLabel = "Set aside";
    public const string WillNotTrainResultLabel = "Will not train";
    public const string ResultRowLabel = "Show";
    private NewLikenessResultPill _selectedResultPill;

    /// <summary>
    /// Shares ReplyLine with ArrivalNotice and PreparationNotice: a refusal set here makes bindings
    /// read ReplyLine again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplyLine))]
    private string _choiceRefusal;

    /// <summary>
    /// Readonly run-state service; the refusal lines below describe a run already going on this
    /// computer or left going.
    /// </summary>
    private readonly IRunState _runState;
    private IPassageRecordStore _passageRecords;
    private bool _saidBothToCalletecCloud;
    public const string RunInFlightRefusal = "Training is running. Another likeness can be trained once it finishes.";
    /// <summary>
    /// Two placeholders, filled in order; the "WithCloud" form ends with Calletec Cloud as a second
    /// way and takes the same two arguments.
    /// </summary>
    internal const string ThisComputerRunRefusalFormat = "{0} is training on this computer. {1} can train here once it finishes.";
    internal const string ThisComputerRunRefusalWithCloudFormat = "{0} is training on this computer. {1} can train here once it finishes, or in Calletec Cloud now.";
    internal const string AnotherLikenessName = "Another likeness";
    public const string RunLeftGoingRefusal = "A training run was left going. Open Training to see where it stands, then come back.";
    public const string RunInFlightRefusalShort = "Training is running.";
    public const string RunLeftGoingRefusalShort = "A run was left going.";
    public const string AddThemOnChooseLabel = "Add them on Choose";
    public const string SetEnoughStatus = "Enough";
    internal const string TrainsAsItIs = "The set trains as it is.";
    public const string SetCountHeading = "In all";
    public const string WillTrainWords = "will train";
    internal const string EnoughWord = "enough";
    public const string SetFacingHeading = "Facing";
    internal const string MostlyFrontWord = "Mostly front";
    internal const string MostlyOneSideWord = "Mostly one side";
    internal const string SharpenDidNotFinish = "The sharpened copy could not be made.";
    internal const string SharpenWaitsForArrival = "Photographs are still arriving. Sharpen a copy again once they are in.";
    /// <summary>
    /// The four dictionaries are keyed by string and are not thread-safe, so reads and writes must
    /// not overlap across threads; indexing a missing key throws KeyNotFoundException, while
    /// TryGetValue does not.
    /// </summary>
    private Dictionary<string, FixedImage> _sharpenedCopies;
    /// <summary>
    /// A stored Task can be awaited any number of times; if it faulted, each await rethrows the
    /// same exception.
    /// </summary>
    private Dictionary<string, Task> _sharpening;
    private Dictionary<string, string> _plainCopies;
    private Dictionary<string, string> _sharpenProblems;
    private int _sourcePresenceGeneration;
    private Task _sourcePresenceProbe;
    /// <summary>
    /// Readonly predicate over a string; its answer decides membership of whatever set it scopes,
    /// and it cannot be swapped after construction.
    /// </summary>
    private readonly Func<string, bool> _sourcePresenceScope;
    internal const string TrainAgainHeldRefusal = "This set cannot be trained again yet. Open New likeness to see what Start training needs.";
    internal const string TrainAgainNewLikenessRefusal = "These photographs are a new likeness, so Train again cannot train them as the last one. Press Start training on New likeness to train them.";
    internal const string NameAbsentRefusal = "This likeness needs a name of three letters or more.";
    internal const string NameTooShortRefusal = "The name needs three letters or more.";
    internal const string NothingToTrainOnRefusal = "No photograph here is set to train. Tick one to train on it.";
    internal const string NothingUsableRefusal = "A run needs at least one photograph Calletec can train on.";
    internal const string CloudAgreementNotGivenRefusal = "These photographs were agreed to for this computer only. Choose Calletec Cloud under Where it trains and tick the agreement again to train there.";
    internal const string UploadAgreementRefusal = "Tick the agreement on the Choose step to train on these photographs.";
    internal const string UploadAgreementAcceptanceRefusal = "Tick the agreement before a photograph is accepted.";

    /// <summary>
    /// Besides IsStartRefusalOpen itself, every change re-raises the Show flags for the refusal,
    /// the name note and advice, the preparing line, the running-run line, the cloud-started bar
    /// and its message, and the age-check line, so all of them are re-read together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStartRefusal))]
    [NotifyPropertyChangedFor(nameof(ShowNameNote))]
    [NotifyPropertyChangedFor(nameof(ShowNameAdvice))]
    [NotifyPropertyChangedFor(nameof(ShowPreparingLine))]
    [NotifyPropertyChangedFor(nameof(ShowRunInFlightLine))]
    [NotifyPropertyChangedFor(nameof(ShowsCloudTrainStartedBar))]
    [NotifyPropertyChangedFor(nameof(CloudTrainStartedBarMessage))]
    [NotifyPropertyChangedFor(nameof(ShowAgeCheckLine))]
    private bool _isStartRefusalOpen;

    internal const string StartRefusedNotNow = "Not now";
    internal const string RentedCardNotSavedRefusal = "Calletec could not save which card this run should use, so it has not started. Allow it to write to its settings folder, then press Start training again.";
    internal const string LikenessRecordUnreadableRefusal = "Calletec could not read its record of your likenesses, so this run has not started. Allow it to read its settings folder, then press Start training again.";
    internal const string ExecutionChoiceNotSavedRefusal = "Calletec could not save where this run should go, so it has not started. Allow it to write to its settings folder, then press Start training again.";
    internal const string ConsentRecordsNotSavedRefusal = "Calletec could not save the consent records for this likeness, so it has not started. Allow it to write to its data folder, then press Start training again.";
    public const string StartTrainingLabel = "Start training";
    public const string StartAnywayLabel = "Start training anyway";
    public const string BackToPhotographsLabel = "Show me those photographs";
    /// <summary>
    /// Readonly set whose contents can change; adding a value already present does nothing and
    /// returns false.
    /// </summary>
    private readonly HashSet<string> _favouritesSpokenFor;

    /// <summary>
    /// Plain generated property; only IsFavouriteNoticeOpen is raised when it changes.
    /// </summary>
    [ObservableProperty]
    private bool _isFavouriteNoticeOpen;

    public const string ChooseStepTitle = "Choose";
    public const string ReviewStepTitle = "Review";
    public const string TrainStepTitle = "Train";
    public const string NextToTrainLabel = "Next: Train";
    public const string NextToReviewLabel = "Next: Review";
    public const string BackLabel = "Back";
    private bool _stepSawASet;
    public const string TickBothBoxesToGoOn = "Tick both boxes to go on.";
    public const string TickBothBoxesThenAdd = "Tick both boxes, then add photographs.";
    public const string TickTheAgreementToGoOn = "Tick the agreement to go on.";
    public const string TickTheAgreementThenAdd = "Tick the agreement, then add photographs.";
    public const string TickTheConsentThenAdd = "Tick the consent box, then add photographs.";
    public const string AddPhotographsToGoOn = "Add photographs to go on.";
    public const string ReviewOpensWhenReadReason = "Review opens when the photographs are read.";
    public const string InvitationWaysLine = "You can also drag them in, or paste one with Ctrl+V.";
    /// <summary>
    /// Internal int const; code in other assemblies can't see it.
    /// </summary>
    internal const int TrainSummaryPictures = 3;
    /// <summary>
    /// A public int const, so other assemblies that read it keep the value they were built with
    /// until rebuilt.
    /// </summary>
    public const int DefaultTileSize = 124;
    /// <summary>
    /// A double that starts at 0.0; 0 is an ordinary value here, not a sign of "unset".
    /// </summary>
    private double _gridWidth;
    private bool _tileSizeChosen;
    /// <summary>
    /// Internal const; _decodesInFlight is the counter to weigh against it.
    /// </summary>
    internal const int MaxConcurrentDecodes = 4;
    /// <summary>
    /// Nullable, so null stands apart from any real moment; reading .Value while it is null throws
    /// InvalidOperationException.
    /// </summary>
    private DateTimeOffset? _thumbnailsBegan;
    private int _thumbnailsStarted;
    public const string RemoveFromThisSetLabel = "Remove from this set";

    /// <summary>
    /// Changing the target re-raises whether the context is open, its title, facts and both labels,
    /// and re-queries CanExecute on removing, marking and favouriting, so those commands follow
    /// whichever tile, or null, is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTileContextOpen))]
    [NotifyPropertyChangedFor(nameof(TileContextTitle))]
    [NotifyPropertyChangedFor(nameof(TileContextFacts))]
    [NotifyPropertyChangedFor(nameof(TileContextMarkLabel))]
    [NotifyPropertyChangedFor(nameof(TileContextFavouriteLabel))]
    [NotifyPropertyChangedFor(nameof(CanTileContextFavourite))]
    [NotifyPropertyChangedFor(nameof(TileContextOffersFavourite))]
    [NotifyCanExecuteChangedFor(nameof(RemoveTileFromSetCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextMarkCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextFavouriteCommand))]
    private NewLikenessTileViewModel _tileContextTarget;

    public const string OpenAtFullSizeLabel = "Open at full size";
    private ICalletecCloudOptInStore _calletecOptIn;
    private ICalletecCloudTierSelectionStore _calletecTierSelection;
    private ICalletecCloudTrainLaneStore _calletecTrainLane;
    private ICalletecCloudTrainLaneQuoter _calletecTrainQuote;
    private ICalletecCloudJobReader _calletecJobReader;
    private bool _trainLaneIsFast;
    private string _standardCreditCost;
    private string _fastCreditCost;
    private string _trainLaneBindLine;
    /// <summary>
    /// A System.Threading.Timer runs its callback on a thread-pool thread, not the UI thread, so
    /// work from that callback that touches bound properties has to be marshalled; the timer is
    /// disposable.
    /// </summary>
    private Timer _trainLaneBindTimer;
    private int _trainLaneQuoteGeneration;
    private int _trainLaneBindGeneration;
    private int _trainLaneBindUnanswered;
    /// <summary>
    /// Internal limit with the same value as CalletecCloudUnansweredReadsLimit; the two are
    /// separate constants, so changing one leaves the other as it is.
    /// </summary>
    internal const int TrainLaneBindUnansweredLimit = 12;
    public const string TrainSummaryHeading = "This training";
    public const string RunsOnRowLabel = "Runs on";
    public const string ReadyRowLabel = "Ready";
    public const string CostRowLabel = "Cost";
    public const string WhereItTrainsLabel = "Where it trains";
    public const string CalletecCloudPlace = "Calletec Cloud";
    public const string ThisComputerDoesTheWork = "Your graphics card does the work.";
    public const string RentedCardDoesTheWork = "A graphics card you rent does the work.";
    public const string CalletecCloudDoesTheWork = "Calletec’s graphics cards do the work.";
    public const string StandardLaneLine = "Starts when a machine is free.";
    public const string LeavesThisComputerNote = "Your photographs leave this computer for this run.";
    public const string VoiceOfferLine = "This video has speech. Learn the voice too?";
    public const string LearnTheVoiceLabel = "Learn the voice";
    public const string NotNowLabel = "Not now";
    /// <summary>
    /// Folder name consts; a change alters the folder name used by any path built from them,
    /// leaving anything already saved under the old name where it was.
    /// </summary>
    internal const string VoiceOfferFolder = "calletec-voice-offer";
    internal const string VoiceRecordingFolder = "recording";
    private IPicturedConsentStore _consentStore;
    private string _voiceOffer;
    private bool _voiceOfferOwned;
    /// <summary>
    /// Not readonly, so the window recording view model can be created or replaced after
    /// construction; it starts as null.
    /// </summary>
    private WindowRecordingViewModel _windowRecording;
    private bool _showsWindowRecording;
}
