/*
 * Runs the wizard page that stages model files: from the stored compute intent and whether the
 * machine can host CUDA, it decides which registry artifacts belong on this disk and builds one
 * row for each. On entry, ReattachAsync checks the disk from a worker thread and posts every row
 * change to the UI thread. StartAsync then hands each startable row to RunRowAsync and StageAsync,
 * which reconnect after drops and leave a row paused or failed. A lock-guarded map of pause
 * handles drives IsBusy, the stay-awake hold and Pause all. An entrance counter lets a setup stop
 * hold back older entrances, and row changes feed the estimate, the strip and the Validate and
 * Leave gate.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Diagnostics;
using DradeDor.FirstRun;
using DradeDor.Navigation;
using DradeDor.Sections.Settings;
using DradeDor.Motion;
using Calletec.Core.Rendering.OutputMark;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.OutputMark;
using Calletec.Runtime.Manifest;
using Calletec.Worker.Hydration;
using Calletec.Core.Training;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// The page where every large model the machine needs is brought home, with its own title,
/// progress bar and Resume, and release notes under each.
///
/// On a machine that can train locally it also answers where the training will run. The rows
/// that depend on the answer do not start until there is one, so this page never downloads
/// weights for a machine that was going to train somewhere else.
/// </summary>
public sealed partial class DownloadManagerStep : ObservableObject, IWizardStep, IWizardNavigationSignal
{
    /// <summary>
    /// Set in the constructor when a CUDA-capable machine has no stored answer, and later by
    /// ApplyHardwareVerdict. It decides whether the question is shown and which sentence
    /// WhereTrainingRunsNote gives under ThisMachine.
    /// </summary>
    private bool _requiresTrainingRunChoice;

    /// <summary>What the machine needs when those rows cannot be brought there.</summary>
    public const string Remedy =
        "Free some space on it, or keep the models on another drive.";

    /// <summary>The note under a transfer someone paused.</summary>
    internal const string PausedNotice =
        "Paused. Resume to continue.";

    /// <summary>The note under a download that failed.</summary>
    internal const string FailedRowNotice =
        "A download did not finish. Choose Fetch again on its row.";

    /// <summary>What asking for another models folder is called on the page.</summary>
    public const string ChooseModelsFolderLabel = "Choose another folder";

    /// <summary>How the question is asked: by what the choices cost and bring, never by the machine.</summary>
    public const string WhereTrainingRunsQuestion =
        "How should Calletec use this computer and the cloud?";

    /// <summary>The choice named by what stays on the computer rather than by the machine it is.</summary>
    public const string ThisMachineTitle = "This computer";

    /// <summary>The title of the choice that leaves the base models where the cloud trains.</summary>
    public const string RentedGpuTitle = "Calletec Cloud";

    /// <summary>The title of keeping both the computer and Calletec Cloud available.</summary>
    public const string BothTitle = "Both";

    /// <summary>Under the <see cref="ThisMachineTitle"/> card: the choice that stages the base models here.</summary>
    public const string ThisMachineDetail =
        "Calletec trains on the graphics card in this computer. The base models download here once and stay for every sitting after that.";

    /// <summary>Under the <see cref="RentedGpuTitle"/> card: what staying in Calletec Cloud spares.</summary>
    public const string RentedGpuDetail =
        "Calletec skips the large base models on this computer. The small tools that read your photographs still come here.";

    /// <summary>Under the <see cref="BothTitle"/> card.</summary>
    public const string BothDetail =
        "The base models download onto this computer, and Calletec Cloud stays available when you want it.";

    /// <summary>The choice named as Settings names it.</summary>
    public const string MachineSetupSettingsSectionTitle = "Where the work runs";

    /// <summary>The note for the time the choice is open.</summary>
    internal const string ChooseWhereNotice =
        "Choose how Calletec should use this computer and the cloud.";

    /// <summary>The label of the estimate of what the choice brings.</summary>
    public const string DownloadedHereLabel = "Downloaded here";

    /// <summary>What this choice's page says once This computer is chosen.</summary>
    internal const string ThisMachineChosenNote =
        "This computer. The base models will download onto this computer.";

    /// <summary>What this choice's page says once Calletec Cloud is chosen.</summary>
    internal const string RentedGpuChosenNote =
        "Calletec Cloud. Calletec will not bring the base models onto this computer.";

    /// <summary>What this choice's page says once Both is chosen.</summary>
    internal const string BothChosenNote =
        "This computer and Calletec Cloud. The base models will download onto this computer.";

    /// <summary>The action that moves the training to Calletec Cloud.</summary>
    public const string TrainOnARentedCardLabel = "Train there instead";

    /// <summary>What a machine that cannot train locally is told.</summary>
    internal const string RentedGpuNotAskedNote =
        "Calletec did not ask how Calletec should use this computer and the cloud. Training asks for a graphics card no Mac has, so This computer was never one of the answers.";

    /// <summary>The progress line once every model that blocks training is here.</summary>
    public const string RequiredForTrainingReadyLabel = "Required for training: ready.";

    /// <summary>The progress line when an expected model is missing and cannot be fetched here.</summary>
    public const string ModelsStillMissingLabel = "Some models this version expects are not on this machine.";

    /// <summary>Why the machine is asked to stay awake while downloads run.</summary>
    internal const string StayAwakeReason = "Calletec is downloading the models it needs.";

    /// <summary>
    /// The registry is read for every artifact list: row building, the folder search,
    /// resumable-transfer checks and what each choice brings.
    /// </summary>
    private readonly IModelRegistry _registry;
    private readonly IVerifiedDownloader _downloader;
    private readonly IFreeSpaceProbe _freeSpace;
    private readonly IDataRootStore _store;
    private readonly IDownloadStagingProbe _staging;
    private readonly IAppDataPaths _paths;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Used for row timing, the reconnect waits, the time-left estimate and diagnostics timestamps,
    /// so one injected clock governs all of them.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly IDownloadThrottle _throttle;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// The optional collaborators below may be null, and every use checks for that. Without one,
    /// the page offers less: no folder chooser, no stored intent, no diagnostics record, no toast.
    /// </summary>
    private readonly IModelsLocation? _modelsLocation;
    private readonly IVendoredArtifacts? _vendored;
    private readonly IComputeIntentStore? _computeIntent;
    private readonly IMotionSettings? _motion;
    private readonly ITechnicalRecord? _technicalRecord;
    /// <summary>
    /// Never null: the constructor puts NullSleepBlocker.Instance in its place when none is given.
    /// </summary>
    private readonly ISleepBlocker _sleepBlocker;
    private readonly StatusAreaViewModel? _status;
    private readonly IOutputMarkProfile? _outputMark;

    /// <summary>
    /// Holds the machine awake while downloads run, because a large transfer does not survive sleep.
    /// Held only for the busy period and released when it ends.
    /// </summary>
    private readonly Lock _awakeLock = new();
    /// <summary>
    /// The current hold from the sleep blocker. It is set when a busy period begins and cleared
    /// when it ends, and is only read or swapped under _awakeLock.
    /// </summary>
    private IDisposable? _awake;
    /// <summary>
    /// Incremented at the start and at the end of every BuildRows call. SettledRowBuilds compares
    /// the two counts to tell whether a build is still running.
    /// </summary>
    private int _rowBuildsStarted;
    private int _rowBuildsFinished;

    /// <summary>
    /// Fixed at construction. When false, the intent is forced to RentedGpu and every path that
    /// would store ThisMachine or Both returns early.
    /// </summary>
    private readonly bool _machineCanHostCuda;

    /// <summary>
    /// Where the models are being brought, once that is known. Null while there is no folder to
    /// write into.
    /// </summary>
    private string? _modelsRoot;

    /// <summary>
    /// Makes BuildRows run its loop once: every reattach calls it, but only the first call adds
    /// rows.
    /// </summary>
    private bool _built;

    /// <summary>
    /// The answer this page acts on. Only ChooseWhereTrainingRuns and SyncNonCudaCloudOnlyIntent
    /// change it, and only after the store has accepted the new value.
    /// </summary>
    private ComputeIntent _intent;

    /// <summary>Set while a stored bandwidth is being put back, so it is not stored again.</summary>
    private bool _applyingStoredBandwidth;

    /// <summary>
    /// The generation of entrances: only the latest one may start transfers.
    /// </summary>
    private int _entries;

    /// <summary>
    /// Set by the owner's own start command, which is the only thing a held entrance needs to
    /// learn about a start.
    /// </summary>
    private int _ownerStartedSinceTheStop;

    /// <summary>The diagnostics kind of the lines about the download rows.</summary>
    internal const string RowsRecordKind = "preparing-rows";

    /// <summary>
    /// Each part as the strip draws it, kept so an update that changed nothing replaces nothing.
    /// </summary>
    private readonly ObservableCollection<InstallPart> _stripParts = [];

    /// <summary>
    /// Created on the first read of StripParts and then reused, so bindings always see the same
    /// wrapper over _stripParts.
    /// </summary>
    private ReadOnlyObservableCollection<InstallPart>? _stripPartsView;

    /// <summary>
    /// The estimate itself, made on first ask.
    /// </summary>
    private DownloadTimeLeft? _timeLeftEstimate;

    /// <summary>
    /// The one post outstanding to refresh the estimate, so a burst of row updates makes one.
    /// Zero is none outstanding.
    /// </summary>
    private int _estimatePosted;

    /// <summary>
    /// Underlying detail visibility for the actionable warning panel.
    /// </summary>
    private bool _showDownloadDetails;

    /// <summary>
    /// What a row says when a download stopped for a reason none of the known causes names.
    /// </summary>
    internal const string UnexpectedStopCopy =
        "Something unexpected stopped this download.";

    /// <summary>The diagnostics kind for a download stop no branch names.</summary>
    internal const string DownloadFaultRecordKind = "download-fault";

    /// <summary>
    /// Set by RunPreflight or by a disk-space failure during a transfer. While it is true,
    /// CanTransfer is false, so nothing new starts until a chosen folder or a later preflight
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private bool _preflightRefused;

    [ObservableProperty]
    private string? _refusalText;

    /// <summary>
    /// Derived from the in-flight map, true while any transfer is registered. Its change handler
    /// takes or releases the stay-awake hold.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The share of the connection the throttle may use. The constructor seeds the field directly,
    /// so the stored value is not written back; later changes go through OnBandwidthPercentChanged.
    /// </summary>
    [ObservableProperty]
    private int _bandwidthPercent;

    /// <summary>Whether this machine can host CUDA training, and so whether it is asked where training runs.</summary>
    internal bool MachineCanHostCuda => _machineCanHostCuda;

    /// <summary>
    /// Whether the hardware step should offer the Cloud/Both choice beside Download now. True only
    /// when the question is still open on a machine that could train here.
    /// </summary>
    public bool ShowWhereTrainingRunsChoice =>
        _machineCanHostCuda && _requiresTrainingRunChoice && _intent == ComputeIntent.Unanswered;

    /// <summary>
    /// Compatibility alias: means only that the hardware step should show the optional Cloud/Both choice.
    /// </summary>
    public bool MustChooseWhereTrainingRuns => ShowWhereTrainingRunsChoice;

    /// <summary>
    /// Whether the transfer list has anything to show. Unanswered means there are no rows to list yet.
    /// </summary>
    public bool ShowTransfers => _intent != ComputeIntent.Unanswered;

    /// <summary>Whether this page is answering that this machine trains.</summary>
    public bool TrainsOnThisMachine
    {
        // Only true is acted on. A radio-style binding that clears this option is ignored, because
        // choosing the other option has already moved _intent.
        get => _intent == ComputeIntent.ThisMachine;
        set { if (value) ChooseWhereTrainingRuns(ComputeIntent.ThisMachine); }
    }

    /// <summary>Whether this page is answering that Calletec Cloud trains, as the Settings card names it.</summary>
    public bool TrainsOnARentedGpu
    {
        get => _intent == ComputeIntent.RentedGpu;
        set { if (value) ChooseWhereTrainingRuns(ComputeIntent.RentedGpu); }
    }

    /// <summary>Whether both this computer and Calletec Cloud training are being kept available.</summary>
    public bool TrainsLocallyAndInCloud
    {
        get => _intent == ComputeIntent.Both;
        set { if (value) ChooseWhereTrainingRuns(ComputeIntent.Both); }
    }

    /// <summary>
    /// What the current choice brings onto this machine.
    /// </summary>
    public WhatThisChoiceBrings Brings =>
        WhatThisChoiceBrings.For(_registry, _intent, _machineCanHostCuda);

    /// <summary>
    /// What a hypothetical choice would bring onto this machine, for comparing the choices
    /// beside each other.
    /// </summary>
    internal WhatThisChoiceBrings BringsFor(ComputeIntent intent) =>
        WhatThisChoiceBrings.For(_registry, intent, _machineCanHostCuda);

    /// <summary>
    /// The bytes the transfer engines stage for the current choice. Zero under Unanswered.
    /// </summary>
    internal long BytesComingHere => _intent == ComputeIntent.Unanswered ? 0 : Brings.ArtifactBytes;

    /// <summary>
    /// What the runtime verification components put on disk for the current choice.
    /// </summary>
    internal IReadOnlyList<RuntimeComponent> RuntimeComponentsComingHere =>
        RuntimeComponentsHere.For(_intent, _machineCanHostCuda);

    /// <summary>
    /// What the components the choice brings occupy.
    /// </summary>
    internal long ToolsBytesComingHere => RuntimeComponentsHere.BytesFor(RuntimeComponentsComingHere);

    /// <summary>Whether the transfer list has a choice at all, by its state rather than its text.</summary>
    internal bool HasTrainingRunAnswer => _intent != ComputeIntent.Unanswered;

    /// <summary>
    /// Whether the base weights stay off this machine under the current choice.
    /// </summary>
    internal bool KeepsNoBaseWeightsHere =>
        ComputeIntentModelPresence.SkipsBaseWeightsHere(_intent, _machineCanHostCuda);

    /// <summary>
    /// Whether this page brings a row here, so what it totals counts it.
    /// </summary>
    internal bool ComesHere(DownloadArtifactRow row) => row.IsDownloadable && StagesHere(row.Artifact);

    /// <summary>
    /// What this machine would bring onto it if it trained here, for the caption under the card that
    /// names it. Fixed to <see cref="ComputeIntent.ThisMachine"/> whatever the carried intent is.
    /// </summary>
    public string ThisMachineFigure =>
        WhatThisChoiceBrings.For(_registry, ComputeIntent.ThisMachine, _machineCanHostCuda)
            .SpokenInstallSize(taking: false);

    /// <summary>
    /// What the choice is under the question: naming what it brings. Null under Unanswered.
    /// </summary>
    public string? WhereTrainingRunsNote =>
        !_machineCanHostCuda ? RentedGpuNotAskedNote
        : _intent switch
        {
            ComputeIntent.ThisMachine => !_requiresTrainingRunChoice
                ? string.Create(
                    CultureInfo.InvariantCulture,
                    $"The training will run on this computer. Calletec will bring about {ThisMachineFigure} onto this machine.")
                : ThisMachineChosenNote,
            ComputeIntent.RentedGpu => RentedGpuChosenNote,
            ComputeIntent.Both => BothChosenNote,
            _ => null,
        };

    /// <summary>
    /// Whether the action that moves the training to the cloud is on offer. Only under
    /// This machine and only before the base models have been downloaded.
    /// </summary>
    public bool ShowRentedCardInstead =>
        _machineCanHostCuda
        && !_requiresTrainingRunChoice
        && _intent == ComputeIntent.ThisMachine
        && !BaseWeightsAreStagedHere;

    /// <summary>
    /// Whether the base models are already on the drive.
    /// </summary>
    private bool BaseWeightsAreStagedHere =>
        Rows.Count > 0 && Rows
            .Where(row => row.IsDownloadable && BaseWeights.Is(row.Artifact))
            .All(row => row.IsComplete);

    /// <summary>
    /// Turns <see cref="ShowRentedCardInstead"/> into the carried answer.
    /// </summary>
    [RelayCommand]
    private void TrainOnARentedCardInstead()
    {
        // Guards against a stale invocation after the intent changed or the base weights finished.
        // The same conditions decide whether the action is shown at all.
        if (!ShowRentedCardInstead)
        {
            return;
        }

        // Through the same choice the question takes, so that answer is stored and the rows
        // follow it.
        ChooseWhereTrainingRuns(ComputeIntent.RentedGpu);
    }

    /// <summary>
    /// What this machine is being brought, in one sentence.
    /// </summary>
    public string TransfersLead
    {
        get
        {
            if (!IsBusy)
            {
                // When idle, the sentence varies only by intent. Unanswered and ThisMachine share
                // the default wording.
                return _intent switch
                {
                    ComputeIntent.RentedGpu =>
                        "Nothing is downloading yet. The small tools Calletec reads your photographs with still need to come here. The base models stay in Calletec Cloud.",
                    ComputeIntent.Both =>
                        "Nothing is downloading yet. The base models this machine needs are not here. Calletec Cloud stays available when you want it.",
                    _ => "Nothing is downloading yet. The base models this machine needs are not here.",
                };
            }

            return _intent switch
            {
                ComputeIntent.RentedGpu =>
                    "Calletec is bringing the small tools it reads your photographs with onto this computer. The base models stay in Calletec Cloud.",
                ComputeIntent.Both =>
                    "Calletec is bringing the base models onto this computer. Calletec Cloud stays available when you want it. Large files resume where they left off, even after a restart.",
                _ => "Calletec is bringing the base models onto this machine. Large files resume where they left off, even after a restart.",
            };
        }
    }

    /// <summary>
    /// Whether Calletec should bring this file here: everything but the base weights when the
    /// choice keeps them elsewhere.
    /// </summary>
    private bool StagesHere(ModelArtifactDescriptor artifact) =>
        !ComputeIntentModelPresence.SkipsBaseWeightsHere(_intent, _machineCanHostCuda)
        || !BaseWeights.Is(artifact);

    /// <summary>
    /// Records what hardware detection decided, and follows it. Only the lowest tier opens this
    /// page's choice; any other answer on a machine still unanswered stores
    /// <see cref="ComputeIntent.ThisMachine"/> and starts this page's rows.
    /// </summary>
    internal void ApplyHardwareVerdict(ResourceTier overall)
    {
        // A machine without CUDA has its intent fixed to RentedGpu, so the hardware verdict
        // changes nothing there.
        if (!_machineCanHostCuda)
        {
            return;
        }

        // Only the enum's default tier keeps the question open. Any other tier closes it, and an
        // unanswered page is then answered ThisMachine, which stores that answer and starts a
        // reattach.
        _requiresTrainingRunChoice = overall == default;
        if (!_requiresTrainingRunChoice && _intent == ComputeIntent.Unanswered)
        {
            ChooseWhereTrainingRuns(ComputeIntent.ThisMachine);
        }

        // Raised every time, because _requiresTrainingRunChoice may have changed even when the
        // intent did not, and these four properties read it.
        OnPropertyChanged(nameof(ShowWhereTrainingRunsChoice));
        OnPropertyChanged(nameof(MustChooseWhereTrainingRuns));
        OnPropertyChanged(nameof(WhereTrainingRunsNote));
        OnPropertyChanged(nameof(ShowRentedCardInstead));
    }

    private void ChooseWhereTrainingRuns(ComputeIntent intent)
    {
        if (!_machineCanHostCuda)
        {
            return;
        }

        // A repeated answer does nothing unless a data root exists but no models root is resolved
        // yet. In that case it skips storing and falls through to reattach. Example: intent
        // ThisMachine, _modelsRoot null, store holds a layout: nothing is saved again, but
        // ReattachOnlyAsync runs so the rows get checked.
        bool unchanged = _intent == intent;
        if (unchanged && (_modelsRoot is not null || _store.Current is null))
        {
            return;
        }

        if (!unchanged)
        {
            if (_computeIntent is not null)
            {
                // The answer is stored before _intent changes. If the store throws an IO or access
                // error, the whole choice is dropped and page and store keep the old answer; other
                // exceptions propagate.
                try { _computeIntent.Save(intent); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            }

            _intent = intent;

            // Switching to the cloud stops what is running here.
            if (intent == ComputeIntent.RentedGpu)
            {
                // Every running transfer is asked to pause. Each one ends through PostHeld, which
                // shows base-weight rows as on the rented machine rather than paused, since they
                // no longer stage here.
                PauseAll();
            }

            OnPropertyChanged(nameof(ShowWhereTrainingRunsChoice));
            OnPropertyChanged(nameof(MustChooseWhereTrainingRuns));
            OnPropertyChanged(nameof(ShowTransfers));
            OnPropertyChanged(nameof(TrainsOnThisMachine));
            OnPropertyChanged(nameof(TrainsOnARentedGpu));
            OnPropertyChanged(nameof(TrainsLocallyAndInCloud));
            OnPropertyChanged(nameof(WhereTrainingRunsNote));
            OnPropertyChanged(nameof(ShowRentedCardInstead));
            OnPropertyChanged(nameof(TransfersLead));
            // Existing rows are moved to match the new answer before navigation is raised, so
            // Validate and the totals read the new states.
            ApplyIntentToExistingRows();
            RaiseNavigation();
        }

        // Reattach even when this is the answer already carried, so the rows are brought once
        // the answer is given.
        RunTask = ReattachOnlyAsync();
    }

    /// <summary>
    /// Brings each existing row to the state the current answer asks of it.
    /// </summary>
    private void ApplyIntentToExistingRows()
    {
        foreach (DownloadArtifactRow row in Rows)
        {
            // Completed rows keep their state under any answer, so switching to the cloud never
            // hides a finished download.
            if (row.IsComplete)
            {
                continue;
            }

            // Only base weights that no longer stage here go to the rented machine. A row left
            // there by an earlier answer returns to pending once it stages here again, and the
            // next reattach decides its real state.
            if (!StagesHere(row.Artifact) && BaseWeights.Is(row.Artifact))
            {
                if (row.State != DownloadRowState.OnTheRentedMachine)
                {
                    row.MarkOnTheRentedMachine();
                }
            }
            else if (row.State == DownloadRowState.OnTheRentedMachine)
            {
                row.ResetPending();
            }
        }
    }

    private async Task ReattachOnlyAsync()
    {
        // At rest after an answer: asks about the rows and starts nothing.
        await ReattachAsync().ConfigureAwait(false);
        // Posted because ReattachAsync resumes on a worker thread after ConfigureAwait(false), and
        // RaiseNavigation changes properties the UI binds to.
        _dispatcher.Post(RaiseNavigation);
    }

    /// <summary>
    /// The early compute-intent carry. On a platform that cannot host CUDA, This machine and Both
    /// are refused and only the cloud answer is applied.
    /// </summary>
    internal void ApplyStoredComputeIntent(ComputeIntent intent) => TryApplyStoredComputeIntent(intent);

    /// <summary>
    /// Whether the stored answer was applied.
    /// </summary>
    internal bool TryApplyStoredComputeIntent(ComputeIntent intent)
    {
        // A refused answer returns false so the caller knows the stored value was not applied.
        // Unanswered on such a machine reports true but changes nothing, because
        // SyncNonCudaCloudOnlyIntent ignores anything but RentedGpu.
        if (!_machineCanHostCuda && intent is ComputeIntent.ThisMachine or ComputeIntent.Both)
        {
            return false;
        }

        if (!_machineCanHostCuda)
        {
            SyncNonCudaCloudOnlyIntent(intent);
            return true;
        }

        ChooseWhereTrainingRuns(intent);
        return true;
    }

    /// <summary>
    /// On a machine that cannot host CUDA, carries a stored cloud answer into this step when it
    /// changes or when the page has no folder yet.
    /// </summary>
    private void SyncNonCudaCloudOnlyIntent(ComputeIntent intent)
    {
        // Only RentedGpu can be carried on a machine without CUDA; any other value leaves the page
        // as it is.
        if (intent is not ComputeIntent.RentedGpu)
        {
            return;
        }

        // Follows the same sequence as ChooseWhereTrainingRuns, without its PauseAll step. This
        // path exists because ChooseWhereTrainingRuns returns at once on a machine without CUDA.
        bool unchanged = _intent == intent;
        if (unchanged && (_modelsRoot is not null || _store.Current is null))
        {
            return;
        }

        if (!unchanged)
        {
            if (_computeIntent is not null)
            {
                try { _computeIntent.Save(intent); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            }

            _intent = intent;
            OnPropertyChanged(nameof(ShowWhereTrainingRunsChoice));
            OnPropertyChanged(nameof(MustChooseWhereTrainingRuns));
            OnPropertyChanged(nameof(ShowTransfers));
            OnPropertyChanged(nameof(TrainsOnThisMachine));
            OnPropertyChanged(nameof(TrainsOnARentedGpu));
            OnPropertyChanged(nameof(TrainsLocallyAndInCloud));
            OnPropertyChanged(nameof(WhereTrainingRunsNote));
            OnPropertyChanged(nameof(ShowRentedCardInstead));
            OnPropertyChanged(nameof(TransfersLead));
            ApplyIntentToExistingRows();
            RaiseNavigation();
        }

        RunTask = ReattachOnlyAsync();
    }

    /// <summary>
    /// The lead under the question, keyed on the label of the way forward.
    /// </summary>
    public static string WhereTrainingRunsLeadFor(string forwardLabel) =>
        string.Equals(forwardLabel, "Set up later", StringComparison.Ordinal)
            ? "The base models are large. Your answer decides whether they download here. Nothing is downloaded now."
            : string.Equals(forwardLabel, "Install the tools", StringComparison.Ordinal)
                ? "The base models are large. Your answer decides whether they download here later. Install the tools brings only the photograph tools, and nothing downloads until you press it."
                : "The base models are large. Your answer decides whether they download here before you continue. Nothing is downloaded until you choose and press " + forwardLabel + ".";

    /// <summary>
    /// Pairs of (held, drawn) counts already written to the diagnostics record, so a repeated
    /// mismatch is written once. The set is only touched under _drawnPairsLock.
    /// </summary>
    private readonly HashSet<(int, int)> _drawnPairsRecorded = [];
    private readonly Lock _drawnPairsLock = new();
    private readonly Lock _inFlightLock = new();
    /// <summary>
    /// Maps a row Id to the pause handle of its running transfer. A row is in flight from the
    /// moment RunRowAsync registers it until RemoveInFlight runs on the UI thread. Every access
    /// takes _inFlightLock, and IsBusy is derived from the count.
    /// </summary>
    private readonly Dictionary<string, DownloadPause> _inFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// One row for each model artifact, shown whether or not it downloads.
    /// </summary>
    public ObservableCollection<DownloadArtifactRow> Rows { get; } = [];

    /// <summary>
    /// What the page draws: one row a model, and one row each part that holds more than one of them.
    /// </summary>
    public ObservableCollection<IDownloadListRow> Parts { get; } = [];

    /// <summary>
    /// Which entrance last held itself back. Negative is none outstanding.
    /// </summary>
    private int _heldEntry = -1;

    /// <summary>
    /// <see cref="Parts"/> is only ever changed or copied under this.
    /// </summary>
    private readonly Lock _partsLock = new();

    /// <summary>The waits before each reconnect of a dropped transfer.</summary>
    internal static readonly IReadOnlyList<TimeSpan> ReconnectWaits =
    [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2),
    ];

    /// <summary>A pause is a check, not a poll: this is the longest it waits to notice one.</summary>
    private static readonly TimeSpan PauseLookInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>The last time-left reading the rows were given.</summary>
    internal DownloadTimeLeftReading TimeLeft { get; private set; } = DownloadTimeLeftReading.None;

    public DownloadManagerStep(
        IModelRegistry registry,
        IVerifiedDownloader downloader,
        IFreeSpaceProbe freeSpace,
        IDataRootStore store,
        IDownloadStagingProbe staging,
        IAppDataPaths paths,
        IUiDispatcher dispatcher,
        TimeProvider time,
        IDownloadThrottle throttle,
        ISettingsStore settings,
        IModelsLocation? modelsLocation = null,
        IVendoredArtifacts? vendored = null,
        IComputeIntentStore? computeIntent = null,
        bool? machineCanHostCuda = null,
        IMotionSettings? motion = null,
        ITechnicalRecord? technicalRecord = null,
        ISleepBlocker? sleepBlocker = null,
        StatusAreaViewModel? status = null,
        IOutputMarkProfile? outputMark = null)
    {
        // The required collaborators are checked up front; the optional ones are defaulted or left
        // null below.
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(downloader);
        ArgumentNullException.ThrowIfNull(freeSpace);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(staging);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(throttle);
        ArgumentNullException.ThrowIfNull(settings);

        _registry = registry;
        _downloader = downloader;
        _freeSpace = freeSpace;
        _store = store;
        _staging = staging;
        _paths = paths;
        _dispatcher = dispatcher;
        _time = time;
        _throttle = throttle;
        _settings = settings;
        _modelsLocation = modelsLocation;
        _vendored = vendored;
        _computeIntent = computeIntent;
        _motion = motion;
        _technicalRecord = technicalRecord;
        _sleepBlocker = sleepBlocker ?? NullSleepBlocker.Instance;
        _status = status;
        _outputMark = outputMark;

        // A value passed in overrides platform detection.
        _machineCanHostCuda = machineCanHostCuda ?? LocalGpuPlatform.CanHostCuda;
        // On a CUDA-capable machine, a missing store means ThisMachine. A stored Unanswered stays
        // Unanswered and opens the question.
        _intent = _machineCanHostCuda
            ? computeIntent?.Current ?? ComputeIntent.ThisMachine
            // A machine that cannot host CUDA trains in the cloud.
            : ComputeIntent.RentedGpu;
        _requiresTrainingRunChoice = _machineCanHostCuda
            && _intent == ComputeIntent.Unanswered;

        // The persisted bandwidth shows from the start and is applied to the throttle at once.
        _bandwidthPercent = settings.DownloadBandwidthPercent;
        // Set on the throttle directly, because assigning the field above does not run
        // OnBandwidthPercentChanged.
        throttle.Percent = _bandwidthPercent;
    }

    public event EventHandler? NavigationChanged;

    public bool ReducedMotion => _motion?.ReducedMotion ?? false;

    public string Id => "Downloads";

    public string Title => "Bringing the models home";

    /// <summary>
    /// Built once. Each group filters the shared Parts collection by the group SetupPartNames
    /// assigns to a part's Id, and copies Parts through PartsSnapshot, which takes _partsLock.
    /// </summary>
    public IReadOnlyList<DownloadListGroup> Groups =>
        _groups ??= [
            new DownloadListGroup(
                "picture-models", "Picture models", "What Calletec learns your likeness on and makes your pictures with.",
                Parts, part => SetupPartNames.GroupOf(part.Id) == "picture-models", _dispatcher, PartsSnapshot),
            new DownloadListGroup(
                "photo-checks", "Photo checks", "Small tools that check your photographs, and the pictures Calletec makes.",
                Parts, part => SetupPartNames.GroupOf(part.Id) == "photo-checks", _dispatcher, PartsSnapshot),
        ];

    private DownloadListGroup[]? _groups;

    public IRelayCommand PauseCommand => PauseAllCommand;

    /// <summary>
    /// Whether the bandwidth limit is shown: only when something could transfer, either running
    /// now or startable.
    /// </summary>
    public bool ShowBandwidth =>
        CanTransfer && (IsBusy || Rows.Any(row => row.CanStartNow));

    /// <summary>
    /// Whether the page reads as a percentage: while anything runs or is refused, or while a
    /// downloadable row can still be acted on.
    /// </summary>
    public bool HasOwnerActionableDownloads =>
        ShowTransfers && (IsBusy || PreflightRefused
        || Rows.Any(row => row.IsDownloadable
            && row.State is not (DownloadRowState.Done or
                DownloadRowState.NotChecked or
                DownloadRowState.Downloading or
                DownloadRowState.Reconnecting or
                DownloadRowState.OnTheRentedMachine)));

    /// <summary>
    /// Whether a file Calletec ships but cannot find is missing.
    /// </summary>
    public bool HasNonActionableMissingModels =>
        Rows.Any(row => (row.IsDownloadable || row.Artifact.VerifyOnly) && !row.IsComplete
            && row.State == DownloadRowState.VendoredMissing);

    /// <summary>
    /// Whether every model that blocks Continue is present or left on the rented machine.
    /// </summary>
    public bool RequiredForTrainingReady =>
        Rows.Count > 0
        && Rows
            .Where(row => row.Artifact.BlocksSetup && (row.IsDownloadable || row.Artifact.VerifyOnly))
            .All(row => row.IsComplete || row.State == DownloadRowState.OnTheRentedMachine);

    /// <summary>
    /// Whether every model this version expects is present or left on the rented machine,
    /// including the verification components.
    /// </summary>
    public bool AllExpectedModelsPresent =>
        Rows.Count > 0
        && Rows
            .Where(row => row.IsDownloadable || row.Artifact.VerifyOnly)
            .All(row => row.IsComplete || row.State == DownloadRowState.OnTheRentedMachine);

    /// <summary>
    /// The whole set of models brought together, 0 to 100, counting bytes rather than names.
    /// </summary>
    public double OverallPercent
    {
        get
        {
            // Rows left on the rented machine and rows with no known length drop out of both sums.
            // Example: a finished 100-byte row and a 300-byte row with 120 bytes done give 220 of
            // 400, which is 55. BytesDone is clamped, so a row never counts past its own size.
            long total = 0;
            long done = 0;
            foreach (DownloadArtifactRow row in Rows)
            {
                if (!row.IsDownloadable || row.State == DownloadRowState.OnTheRentedMachine)
                {
                    continue;
                }

                long expected = row.Artifact.ExpectedLength;
                if (expected <= 0)
                {
                    continue;
                }

                total += expected;
                done += row.IsComplete ? expected : Math.Clamp(row.BytesDone, 0, expected);
            }

            // With no row of known length the result is 0 rather than a division by zero.
            return total > 0 ? Math.Clamp(100.0 * done / total, 0, 100) : 0;
        }
    }

    /// <summary>
    /// The full-page line above the progress bar. Empty while there are no transfers to show.
    /// </summary>
    public string OverallProgressLabel
    {
        get
        {
            if (!ShowTransfers)
            {
                return string.Empty;
            }

            if (Rows.Count == 0)
            {
                return string.Empty;
            }

            // Checked from most complete to least: every expected file first, then the blocking
            // ones, then shipped files that cannot be fetched, then the byte percentage. A page
            // with rows that matches none of these shows the missing-models line.
            if (AllExpectedModelsPresent)
            {
                return "Every model this version of Calletec expects is on this machine.";
            }

            if (RequiredForTrainingReady)
            {
                return RequiredForTrainingReadyLabel;
            }

            if (HasNonActionableMissingModels)
            {
                return ModelsStillMissingLabel;
            }

            if (HasOwnerActionableDownloads)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"{OverallPercent:0}% of the models this machine needs.");
            }

            return ModelsStillMissingLabel;
        }
    }

    /// <summary>
    /// Whether this machine has an answer, a folder and room, so a transfer may run.
    /// </summary>
    private bool CanTransfer => _intent != ComputeIntent.Unanswered && !PreflightRefused && _modelsRoot is not null;

    /// <summary>
    /// What ran the reconnect and changed the rows; kept so a test can wait for it.
    /// </summary>
    internal Task? RunTask { get; private set; }

    /// <summary>
    /// The transfers that never stop the wizard; nothing awaits them here.
    /// </summary>
    internal Task? BackgroundTask { get; private set; }

    public string BandwidthLabel =>
        BandwidthPercent is < 100
            ? "Calletec may use up to " + BandwidthPercent + "% of the connection."
            : "Calletec may use the whole connection.";

    /// <summary>
    /// The sleep blocker this step holds while downloading.
    /// </summary>
    internal ISleepBlocker SleepBlocker => _sleepBlocker;

    /// <summary>
    /// The machine is held awake for the busy period and only for it. A failure to release the
    /// hold is ignored: the downloads are the work.
    /// </summary>
    private void RefreshAwake(bool busy)
    {
        // The hold is swapped under the lock but disposed after leaving it, so a slow or throwing
        // release never runs while _awakeLock is held. Taking a hold when one exists, or releasing
        // when none does, changes nothing, so repeated busy changes are harmless.
        IDisposable? drop = null;
        lock (_awakeLock)
        {
            if (busy && _awake is null)
            {
                _awake = _sleepBlocker.Hold(StayAwakeReason);
            }
            else if (!busy && _awake is not null)
            {
                drop = _awake;
                _awake = null;
            }
        }

        try
        {
            drop?.Dispose();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Ignored.
        }
    }

    /// <summary>
    /// CanChooseModelsFolder reads PreflightRefused, so its binding is refreshed together with it.
    /// </summary>
    partial void OnPreflightRefusedChanged(bool value) => OnPropertyChanged(nameof(CanChooseModelsFolder));

    partial void OnIsBusyChanged(bool value) => RefreshAwake(value);

    partial void OnBandwidthPercentChanged(int value)
    {
        // Only true while a reverted value is pushed back below, so that revert is not written to
        // settings again.
        if (_applyingStoredBandwidth)
        {
            return;
        }

        try
        {
            // The setting is written first, and the throttle is then set from what settings report
            // back, so throttle, slider and store stay in step.
            _settings.DownloadBandwidthPercent = value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The setting could not be stored: put back what is stored, so the slider tells the truth.
            int stored = _settings.DownloadBandwidthPercent;
            // Example: the slider moves to 40, the write fails, and the store still holds 70. The
            // throttle gets 70 and the slider jumps back to 70 without another write being
            // attempted.
            _throttle.Percent = stored;
            if (stored != value)
            {
                _applyingStoredBandwidth = true;
                try
                {
                    BandwidthPercent = stored;
                }
                finally
                {
                    _applyingStoredBandwidth = false;
                }
            }

            OnPropertyChanged(nameof(BandwidthLabel));
            return;
        }

        _throttle.Percent = _settings.DownloadBandwidthPercent;
        OnPropertyChanged(nameof(BandwidthLabel));
    }

    /// <summary>
    /// Offered only by the preflight refusal, and only where a folder can be asked for.
    /// </summary>
    public bool CanChooseModelsFolder => PreflightRefused && _modelsLocation is not null;

    /// <summary>The button's verb as the page words it; the command name is technical.</summary>
    public IAsyncRelayCommand ChooseFolderCommand => ChooseModelsFolderCommand;

    /// <summary>The reattach and start after another folder was chosen; kept so a test can wait for it.</summary>
    internal Task? ChooseTask { get; private set; }

    [RelayCommand]
    private async Task ChooseModelsFolder()
    {
        // Without a folder chooser the command does nothing.
        if (_modelsLocation is null)
        {
            return;
        }

        // Cancelling the selection is the person deciding, not a failure.
        ModelsLocationResult? result;
        try
        {
            // ConfigureAwait(true) keeps the rest of the method on the UI context, since it sets
            // bound properties and resets rows directly.
            result = await _modelsLocation.ChooseAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception) when (_status is not null)
        {
            // Any other failure becomes a toast only when a status area exists. Without one the
            // filter does not match and the exception leaves the command.
            _status.Post("The folder could not be chosen.", ToastSeverity.Error);
            return;
        }

        // A null result is treated like a cancelled choice: nothing changes.
        if (result is null)
        {
            return;
        }

        if (!result.Accepted)
        {
            // A refused folder only replaces the refusal text. PreflightRefused stays true and no
            // row is reset.
            RefusalText = result.Refusal;
            return;
        }

        // Every row is asked about the new folder afresh rather than carrying what the other folder said.
        PreflightRefused = false;
        RefusalText = null;
        foreach (DownloadArtifactRow row in Rows.Where(row => row.IsDownloadable))
        {
            row.ResetPending();
        }

        // Navigation is raised before reattaching, so Continue and the buttons reflect the cleared
        // refusal at once. ReattachThenStartAsync then receives "ChooseModelsFolder" as its caller
        // name, which RowsPath knows.
        RaiseNavigation();
        ChooseTask = ReattachThenStartAsync();
        await ChooseTask.ConfigureAwait(true);
    }

    /// <summary>
    /// Puts one row on the page for each artifact the catalog lists, once.
    /// </summary>
    private void BuildRows(string caller)
    {
        // The start is counted first, and the finish is counted in the finally, so
        // SettledRowBuilds reads null for the span of a build, even one that throws.
        Interlocked.Increment(ref _rowBuildsStarted);
        int before = Rows.Count;
        string outcome = "stopped by an exception";
        try
        {
            if (_built)
            {
                outcome = "already built; nothing added";
                return;
            }

            // Because the flag is set before the loop, a later call adds nothing even after a
            // build that threw part way through.
            _built = true;
            Dictionary<string, List<DownloadArtifactRow>> partFiles = new(StringComparer.Ordinal);
            foreach (ModelArtifactDescriptor artifact in _registry.Artifacts)
            {
                // Base weights the current answer keeps off this machine start on the rented
                // machine. Downloadable or verify-only artifacts start Pending. Anything else is
                // NotChecked, and no transfer path touches it.
                DownloadRowState initial = !StagesHere(artifact) && BaseWeights.Is(artifact)
                    ? DownloadRowState.OnTheRentedMachine
                    : artifact.VerifyOnly || artifact.IsDownloadable
                        ? DownloadRowState.Pending
                        : DownloadRowState.NotChecked;

                DownloadArtifactRow row = new(artifact, initial, _time, MarksPictures);
                // Rows take their time left from the page-wide reading that EstimateNow hands
                // them.
                row.TimeLeftIsShared = true;
                // Each command closes over its own row, so a button starts or pauses only that
                // row's transfer. Its CanExecute follows the page-wide transfer rules.
                row.AttachStartCommand(new RelayCommand(() => StartRow(row), () => CanStartRow(row)));
                row.AttachPauseCommand(new RelayCommand(() => PauseRow(row), () => CanPauseRow(row)));
                // This handler ties row progress to the estimate, the strip and the totals.
                row.PropertyChanged += OnRowProgressPropertyChanged;
                Rows.Add(row);
                AddToItsPart(row, partFiles);
            }

            outcome = "built the rows";
        }
        finally
        {
            // The finally runs on every exit, including the already-built return. Each call is
            // counted, announced through RowBuildSettled and written to the record with its
            // outcome.
            int after = Rows.Count;
            Interlocked.Increment(ref _rowBuildsFinished);
            RowBuildSettled?.Invoke(this, EventArgs.Empty);
            RecordRowsBuilt(caller, before, after, outcome);
        }
    }

    /// <summary>
    /// Whether the pictures Calletec makes carry the output mark; null while that is not known.
    /// </summary>
    internal bool? MarksPictures()
    {
        // Null means unknown. With no profile, or with no voluntary mark and a country not yet
        // confirmed, rows are told neither way.
        IOutputMarkProfile? profile = _outputMark;
        if (profile is null)
        {
            return null;
        }

        if (profile.VoluntaryMark)
        {
            return true;
        }

        if (!profile.CountryConfirmed)
        {
            return null;
        }

        return OutputMarkPolicy.Marks(profile.SignUpCountry, false);
    }

    /// <summary>
    /// Adds a row to the part it belongs to: alone it is its own row on the list, and a second
    /// file turns the entry into a part row holding both.
    /// </summary>
    private void AddToItsPart(DownloadArtifactRow row, Dictionary<string, List<DownloadArtifactRow>> partFiles)
    {
        // The first file of a part goes into Parts as itself. A second file replaces that entry in
        // place with a DownloadPartRow over both, and each further file replaces the part row
        // again. Example: files a, b and c of part P give a, then P(a,b), then P(a,b,c), always at
        // the same index.
        string part = SetupPartNames.PartOf(row.Artifact);
        if (!partFiles.TryGetValue(part, out List<DownloadArtifactRow>? files))
        {
            partFiles[part] = [row];
            lock (_partsLock)
            {
                Parts.Add(row);
            }

            return;
        }

        files.Add(row);
        lock (_partsLock)
        {
            // Found either by an Id equal to the part key or, while the entry is still the lone
            // first row, by reference. The old part row is detached before it is replaced.
            int index = IndexOfPart(part, files[0]);
            (Parts[index] as DownloadPartRow)?.Detach();
            Parts[index] = new DownloadPartRow(part, [.. files], MarksPictures);
        }
    }

    /// <summary>A copy of <see cref="Parts"/> taken under its lock.</summary>
    internal IDownloadListRow[] PartsSnapshot()
    {
        lock (_partsLock)
        {
            // The copy lets callers enumerate without holding the lock while AddToItsPart may
            // replace entries.
            return [.. Parts];
        }
    }

    private int IndexOfPart(string key, DownloadArtifactRow first)
    {
        for (int index = 0; index < Parts.Count; index++)
        {
            if (string.Equals(Parts[index].Id, key, StringComparison.Ordinal) || ReferenceEquals(Parts[index], first))
            {
                return index;
            }
        }

        // Reached only when a part is in the caller's map but its entry is not in Parts.
        throw new InvalidOperationException("The part '" + key + "' was never put on the list.");
    }

    /// <summary>Raised each time a row build ends, however it ended.</summary>
    internal event EventHandler? RowBuildSettled;

    /// <summary>How many row builds have run, or null while one is still running.</summary>
    internal int? SettledRowBuilds
    {
        get
        {
            // Example: started 2 and finished 1 gives null; started 2 and finished 2 gives 2.
            int started = Volatile.Read(ref _rowBuildsStarted);
            if (Volatile.Read(ref _rowBuildsFinished) != started)
            {
                return null;
            }

            return started;
        }
    }

    /// <summary>
    /// Records, once per held and drawn pair, that the list drew a different number of rows than
    /// it holds. A pair whose record could not be written may be recorded again.
    /// </summary>
    internal void RecordDrawnRows(DrawnRows drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        lock (_drawnPairsLock)
        {
            // The pair is claimed before writing, so callers with the same counts write it once. A
            // write that returns null releases the claim, so the same mismatch can be written
            // later.
            if (!_drawnPairsRecorded.Add((drawn.Held, drawn.Drawn)))
            {
                return;
            }
        }

        if (WriteDrawnRows(drawn) is null)
        {
            lock (_drawnPairsLock)
            {
                _drawnPairsRecorded.Remove((drawn.Held, drawn.Drawn));
            }
        }
    }

    private string? WriteDrawnRows(DrawnRows drawn)
    {
        // Returns null both when there is no record and when the record's Write returns null.
        // RecordDrawnRows treats either as not recorded.
        ITechnicalRecord? record = _technicalRecord;
        if (record is null)
        {
            return null;
        }

        return record.Write(RowsRecordKind,
        [
            "The download list drew a different number of rows than it holds (DownloadManagerView)",
            .. RecordContext(),
            Line("Rows held", drawn.Held),
            Line("Rows drawn", drawn.Drawn),
            Line("Distinct rows drawn", drawn.Distinct),
            Line("Drawn rows not held", drawn.NotHeld),
            Line("Drawn order", string.Join(", ", drawn.Order)),
            Line("BuildRows calls so far", Volatile.Read(ref _rowBuildsStarted)),
        ]);
    }

    private void RecordRowsBuilt(string caller, int before, int after, string outcome)
    {
        ITechnicalRecord? record = _technicalRecord;
        if (record is null)
        {
            return;
        }

        record.Write(RowsRecordKind,
        [
            "Download rows asked for (DownloadManagerStep.BuildRows)",
            .. RecordContext(),
            Line("Path", RowsPath(caller)),
            Line("Rows before", before),
            Line("Rows after", after),
            Line("Outcome", outcome),
        ]);
    }

    /// <summary>The lines every diagnostics entry of this step starts with.</summary>
    private string[] RecordContext() =>
    [
        Line("Time (UTC)", _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture)),
        Line("Step instance", RuntimeHelpers.GetHashCode(this).ToString("X8", CultureInfo.InvariantCulture)),
        Line("Managed thread", string.Create(
            CultureInfo.InvariantCulture,
            $"{Environment.CurrentManagedThreadId} ({Thread.CurrentThread.Name ?? "unnamed"})")),
        Line("UI thread", _dispatcher.CheckAccess() ? "yes" : "no"),
    ];

    /// <summary>
    /// Turns the CallerMemberName values that reach here into a readable call path. Any other
    /// caller gets a generic line.
    /// </summary>
    private static string RowsPath(string caller) =>
        caller switch
        {
            "Initialize" => "at rest (Initialize)",
            "ReattachOnlyAsync" => "at rest (ReattachOnlyAsync > ReattachAsync)",
            "Enter" => "re-attach on entry (Enter > ReattachThenStartAsync > ReattachAsync)",
            "ChooseModelsFolder" => "re-attach after another folder (ChooseModelsFolder > ReattachThenStartAsync > ReattachAsync)",
            _ => string.Create(CultureInfo.InvariantCulture, $"re-attach ({caller} > ReattachAsync)"),
        };

    private static string Line(string name, object value) =>
        string.Create(CultureInfo.InvariantCulture, $"{name}: {value}");

    private async Task ReattachThenStartAsync([CallerMemberName] string caller = "")
    {
        // An entrance becomes current before its await, so a stop that lands during the await
        // reads the generation written for it.
        int entry = Interlocked.Increment(ref _entries);
        IReadOnlyList<DownloadArtifactRow> startable = await ReattachAsync(caller).ConfigureAwait(false);
        // A stop or a newer entrance during the reattach means this one starts nothing. StartAsync
        // repeats the same test before each row.
        if (!MayStart(entry))
        {
            return;
        }

        await StartAsync(startable, mayStart: () => MayStart(entry)).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether this entrance is still the one to follow: asked between every start.
    /// </summary>
    private bool MayStart(int entry) =>
        entry == Volatile.Read(ref _entries) && Volatile.Read(ref _heldEntry) < entry;

    /// <summary>
    /// Holds every row for a setup stop: the current entrance may start nothing more, and what is
    /// running is paused, until the owner starts something again.
    /// </summary>
    internal void HoldForASetupStop()
    {
        // Example: with _entries at 3, a hold sets _heldEntry to 3, so MayStart(3) fails. The next
        // entrance takes 4, and 3 < 4 lets it start. The owner flag is cleared first so
        // IsHeldForAStop reads true until the owner starts something.
        Volatile.Write(ref _ownerStartedSinceTheStop, 0);
        Volatile.Write(ref _heldEntry, Volatile.Read(ref _entries));
        PauseAll();
    }

    /// <summary>
    /// Whether a stop is holding this entrance back: its generation was retired, and the owner
    /// has not started anything since (<see cref="NoteTheOwnersStart"/>).
    /// </summary>
    internal bool IsHeldForAStop =>
        Volatile.Read(ref _heldEntry) >= 0
        && Volatile.Read(ref _heldEntry) == Volatile.Read(ref _entries)
        && Volatile.Read(ref _ownerStartedSinceTheStop) == 0;

    /// <summary>
    /// Set by StartAllAsync and StartRow. MayStart does not read it: owner starts pass no mayStart
    /// and run despite a hold, and this flag only clears IsHeldForAStop.
    /// </summary>
    private void NoteTheOwnersStart() =>
        Volatile.Write(ref _ownerStartedSinceTheStop, 1);

    /// <summary>
    /// The sentence that tells somebody how to get a held row moving, or null when its state has none.
    /// </summary>
    internal static string? WayOnFor(DownloadArtifactRow row) =>
        row.State switch
        {
            DownloadRowState.Blocked => string.Create(
                CultureInfo.InvariantCulture,
                $"Calletec is waiting for an approved source for {InASentence(row.Title)}."),
            DownloadRowState.Failed => FailedRowNotice,
            DownloadRowState.VendoredMissing => string.Create(
                CultureInfo.InvariantCulture,
                $"{Capitalised(InASentence(row.Title))} that ships with Calletec is not where Calletec keeps it. Install Calletec again to restore it."),
            _ => null,
        };

    /// <summary>
    /// The row's title spoken as a thing in a sentence.
    /// </summary>
    private static string InASentence(string title)
    {
        // Example: " The Base model. " becomes "the Base model", "Upscaler" becomes "the
        // Upscaler", and a blank title becomes "a file".
        string thing = title.Trim().TrimEnd('.');
        if (thing.Length == 0)
        {
            return "a file";
        }

        // "An " is tested before "A ", and each ends with a space, so a word that merely begins
        // with A is not taken for an article.
        foreach (string article in (ReadOnlySpan<string>)["The ", "An ", "A "])
        {
            if (thing.StartsWith(article, StringComparison.Ordinal))
            {
                // Only the article is lowered; what follows may be a proper name.
                return article.ToLowerInvariant() + thing[article.Length..];
            }
        }

        return "the " + thing;
    }

    private static string Capitalised(string named)
    {
        if (named.Length == 0)
        {
            return named;
        }

        // Only the first character is upper-cased, with the invariant culture, so "the Upscaler"
        // becomes "The Upscaler".
        Span<char> letter = [char.ToUpperInvariant(named[0])];
        return new string(letter) + named[1..];
    }

    /// <summary>
    /// Whether Continue may leave this page, and what it tells somebody to do when it may not.
    /// </summary>
    public WizardValidation Validate()
    {
        // The checks run in a fixed order and the first that applies wins: no answer, then no
        // room, then the blocking rows still holding Continue.
        if (_intent == ComputeIntent.Unanswered)
        {
            return WizardValidation.Blocked(ChooseWhereNotice);
        }

        if (PreflightRefused)
        {
            return WizardValidation.Blocked("There is not enough room on this drive for the models. Free some space on it, or keep the models on another drive.");
        }

        // Holding rows are blocking rows that are neither complete nor left to the rented machine.
        // An empty list lets Continue through.
        List<DownloadArtifactRow> holding = Rows
            .Where(row => row.Artifact.BlocksSetup && !row.IsComplete && row.State != DownloadRowState.OnTheRentedMachine)
            .ToList();
        if (holding.Count == 0)
        {
            return WizardValidation.Valid;
        }

        // One reason named, in the row's own words, stops Continue.
        foreach (DownloadArtifactRow row in holding)
        {
            if (WayOnFor(row) is { } way)
            {
                return WizardValidation.Blocked(way);
            }
        }

        // Reached only with a non-empty list, so these two messages need every holding row in the
        // same state. Blocked, failed or missing shipped rows were already named above. Example:
        // one paused and one checking row give "Setup is still waiting for 2 models."
        if (holding.TrueForAll(row => row.State == DownloadRowState.Paused))
        {
            return WizardValidation.Blocked(PausedNotice);
        }

        if (holding.TrueForAll(row => row.State == DownloadRowState.Checking))
        {
            return WizardValidation.Blocked("Calletec is checking what is already here.");
        }

        return WizardValidation.Blocked(Waiting(holding));
    }

    /// <summary>
    /// The fallback reason for held rows nothing names more specifically.
    /// </summary>
    private static string Waiting(List<DownloadArtifactRow> holding) =>
        holding.Count == 1
            ? "Setup is still waiting for one model."
            : string.Create(CultureInfo.InvariantCulture, $"Setup is still waiting for {holding.Count} models.");

    /// <summary>
    /// Whether every blocking row still missing is at rest rather than moving, so nothing on this
    /// page will finish it by itself.
    /// </summary>
    internal bool BlockingTransfersAreHeld
    {
        get
        {
            // A refused preflight is reported on its own, so it never counts as held here.
            if (PreflightRefused)
            {
                return false;
            }

            bool any = false;
            foreach (DownloadArtifactRow row in Rows)
            {
                if (!row.Artifact.BlocksSetup || row.IsComplete
                    || row.State == DownloadRowState.OnTheRentedMachine)
                {
                    continue;
                }

                // A blocking row in any state outside these four makes the answer false. True
                // needs at least one missing blocking row, with every such row at rest; no missing
                // rows gives false.
                if (row.State is not (DownloadRowState.Pending or DownloadRowState.ExcludedFromThisMachine
                    or DownloadRowState.Paused or DownloadRowState.Failed))
                {
                    return false;
                }

                any = true;
            }

            return any;
        }
    }

    public LeaveVerdict Leave(WizardDirection direction)
    {
        if (direction == WizardDirection.Back)
        {
            return LeaveVerdict.Allow;
        }

        // Validate is run again here instead of being trusted from the button state, so a forward
        // leave while something still blocks is vetoed.
        if (!Validate().CanAdvance)
        {
            return LeaveVerdict.Veto("The models are not all in place yet.");
        }

        // Running transfers are asked to pause before the page is left.
        PauseAll();

        // Written only once the page has agreed to advance, so a veto leaves nothing behind.
        FirstRunMarkers.Write(_paths, ".models-ready");
        return LeaveVerdict.Allow;
    }

    public bool ShouldSkip() => false;

    /// <summary>
    /// Builds the rows for the whole catalog.
    /// </summary>
    public void Initialize()
    {
        // Builds rows only. No disk check and no transfer happens until Enter, or an answer,
        // triggers a reattach.
        BuildRows(nameof(Initialize));
    }

    /// <summary>
    /// Coming forward onto the page asks what is already here and how much room there is, then
    /// starts whatever is startable.
    /// </summary>
    public void Enter(WizardDirection direction)
    {
        // Coming back to the page does nothing, so returning from a later step does not restart
        // transfers.
        if (direction == WizardDirection.Forward)
        {
            RunTask = ReattachThenStartAsync();
        }
    }

    /// <summary>
    /// Brings the history back: adopts what was already done, asks what is already here, and
    /// returns what is ready to start.
    /// </summary>
    internal async Task<IReadOnlyList<DownloadArtifactRow>> ReattachAsync([CallerMemberName] string caller = "")
    {
        // Safe on every reattach: only the first build adds rows, and the caller name is recorded
        // either way.
        BuildRows(caller);

        // Verify-only rows are settled before the models root is resolved, since their files are
        // found through _vendored and not under the models folder.
        await SettleVendoredAsync().ConfigureAwait(false);

        // Resolved on every reattach, so a folder chosen or found since the last visit is picked
        // up.
        _modelsRoot = ResolveModelsRoot();
        if (_modelsRoot is null)
        {
            // Nowhere to write yet: rows wait, except those whose weights belong to the cloud.
            foreach (DownloadArtifactRow row in Rows.Where(r => r.State == DownloadRowState.Pending && !r.Artifact.VerifyOnly))
            {
                // Posted because this may run on a worker after an await, and every row change
                // must happen on the UI thread.
                _dispatcher.Post(StagesHere(row.Artifact) ? row.MarkPending : row.MarkOnTheRentedMachine);
            }

            _dispatcher.Post(RaiseNavigation);
            return [];
        }

        long remaining = 0;
        List<DownloadArtifactRow> startable = [];
        foreach (DownloadArtifactRow row in Rows)
        {
            // In-flight rows are skipped, so a reattach never checks a file a transfer is still
            // writing.
            if (!row.IsDownloadable || row.IsComplete || IsInFlight(row.Id))
            {
                continue;
            }

            if (!StagesHere(row.Artifact))
            {
                // The weights stay on the rented machine, so the row names no place here.
                DownloadArtifactRow elsewhere = row;
                _dispatcher.Post(() =>
                {
                    elsewhere.MarkOnTheRentedMachine();
                    elsewhere.SetDestinationPath(null);
                });
                continue;
            }

            string destination = _staging.DestinationFor(_modelsRoot, row.Artifact);
            PostDestination(row, destination);

            // A file whose length and receipt already match is taken as it is, without hashing it again.
            if (IsReadyWithoutVerify(_modelsRoot, destination, row.Artifact))
            {
                _dispatcher.Post(row.MarkDone);
                continue;
            }

            // The full verify runs only after the cheap length-and-receipt test has failed.
            VerificationResult verification = await _downloader
                .VerifyAsync(row.Artifact, destination, CancellationToken.None)
                .ConfigureAwait(false);

            if (verification.IsValid)
            {
                _dispatcher.Post(row.MarkDone);
                continue;
            }

            // Example: an expected 1,000 bytes with 400 already staged adds 600 to remaining, and
            // the row is resumed from the staged bytes.
            long staged = _staging.StagedBytes(_modelsRoot, row.Artifact);

            // Bytes already received are resumed from where they stopped.
            if (staged > 0)
            {
                _dispatcher.Post(() => row.SeedStaged(staged));
                remaining += Math.Max((row.Artifact.ExpectedLength) - staged, 0);
                startable.Add(row);
                continue;
            }

            // What is here may be an earlier copy of the model rather than nothing at all.
            if (row.State is DownloadRowState.Pending or DownloadRowState.ExcludedFromThisMachine
                && IsAnEarlierCopy(_modelsRoot, destination, row.Artifact, verification))
            {
                // Only rows still Pending or ExcludedFromThisMachine are tested. Since nothing was
                // staged, an earlier copy still joins startable below and counts its full length.
                _dispatcher.Post(row.MarkNeedsNewerCopy);
            }
            else if (row.State == DownloadRowState.Pending)
            {
                // Other states are left as they are; the row is still counted and offered for
                // start.
                _dispatcher.Post(row.MarkPending);
            }

            remaining += Math.Max((row.Artifact.ExpectedLength) - staged, 0);
            startable.Add(row);
        }

        // Tested after the loop, so destinations and done states are still posted for an
        // unanswered page even though nothing starts.
        if (_intent == ComputeIntent.Unanswered)
        {
            // No transfers at all yet, so there is nothing for the preflight to refuse.
            _dispatcher.Post(RaiseNavigation);
            return [];
        }

        // A refusal returns an empty list, so ReattachThenStartAsync starts nothing. A fit clears
        // any earlier refusal.
        bool refused = RunPreflight(remaining);
        _dispatcher.Post(RaiseNavigation);
        return refused ? [] : startable;
    }

    /// <summary>
    /// Whether any file this choice brings here has bytes from an earlier transfer to resume.
    /// </summary>
    internal bool HasTransferToResume()
    {
        // Reads the data root directly instead of _modelsRoot, so it answers before any reattach
        // has resolved a folder.
        if (_intent == ComputeIntent.Unanswered || _store.Current is not { } layout)
        {
            return false;
        }

        foreach (ModelArtifactDescriptor artifact in _registry.Artifacts)
        {
            if (!artifact.IsDownloadable || !StagesHere(artifact))
            {
                continue;
            }

            string destination = _staging.DestinationFor(layout.ModelsRoot, artifact);
            if (IsPresentAtExpectedLength(destination, artifact))
            {
                continue;
            }

            // When the destination file is absent, the staging probe's partial count decides. When
            // a file of the wrong length is there, the length of a sibling ".part" file decides,
            // and a missing ".part" counts as zero.
            if ((StagedFile.LengthOrNull(destination) is null
                    ? _staging.StagedBytes(layout.ModelsRoot, artifact)
                    : StagedFile.LengthOrNull(destination + ".part") ?? 0) > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sets the verification components' state from whether their shipped files verify. No
    /// download is offered for them.
    /// </summary>
    private async Task SettleVendoredAsync()
    {
        foreach (DownloadArtifactRow row in Rows.Where(row => row.Artifact.VerifyOnly))
        {
            // With no vendored locator, or no path for the artifact, the row is marked vendored
            // without any check.
            string? path = _vendored?.PathFor(row.Artifact);
            if (path is null)
            {
                _dispatcher.Post(row.MarkVendored);
                continue;
            }

            VerificationResult verification = await _downloader
                .VerifyAsync(row.Artifact, path, CancellationToken.None)
                .ConfigureAwait(false);

            _dispatcher.Post(verification.IsValid ? row.MarkVendored : row.MarkVendoredMissing);
        }
    }

    /// <summary>
    /// The first candidate folder that holds everything setup blocks on, else the configured one.
    /// A copy found in another folder is remembered as the configured folder from here on.
    /// </summary>
    private string? ResolveModelsRoot()
    {
        // No data root means there is no folder to write into; ReattachAsync then holds the rows
        // and starts nothing.
        if (_store.Current is not { } layout)
        {
            return null;
        }

        List<string> candidates = new(4);
        // Candidates in order: the configured models root, a models folder under the data root,
        // the data root itself, then a models folder under the app data root. Duplicates are
        // dropped after full-path resolution, so one folder is never checked twice.
        AddModelsCandidate(candidates, layout.ModelsRoot);

        string legacy = Path.Combine(layout.Root, "models");
        AddModelsCandidate(candidates, legacy);
        AddModelsCandidate(candidates, layout.Root);
        AddModelsCandidate(candidates, Path.Combine(_paths.Root, "models"));

        foreach (string candidate in candidates)
        {
            // The first candidate with every blocking file ready wins. When none qualifies, the
            // configured folder is returned even though it is incomplete.
            if (HasSetupBlockingFiles(candidate))
            {
                // Only a winner other than the configured folder is stored. A failed save is
                // ignored, and the winner is still used for this visit.
                if (!HostPaths.AreEqual(candidate, layout.ModelsRoot))
                {
                    // The default folder is stored as no override.
                    string? runtime = HostPaths.AreEqual(candidate, legacy) ? null : candidate;
                    try
                    {
                        _store.Save(DataRootLayout.For(layout.Root, runtime, layout.RuntimeOverride));
                    }
                    catch (IOException)
                    {
                        // Ignored; the files are found wherever they are on the next visit too.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Ignored too.
                    }
                }

                return candidate;
            }
        }

        return layout.ModelsRoot;
    }

    /// <summary>
    /// Whether <c>modelsRoot</c> holds everything this setup blocks on, judged from lengths and receipts.
    /// </summary>
    private bool HasSetupBlockingFiles(string modelsRoot)
    {
        foreach (ModelArtifactDescriptor artifact in _registry.Artifacts)
        {
            // Only blocking downloadable artifacts are checked. With none in the registry every
            // candidate qualifies, so the configured folder, first in the list, wins.
            if (artifact.BlocksSetup
                && artifact.IsDownloadable
                && !IsReadyWithoutVerify(modelsRoot, _staging.DestinationFor(modelsRoot, artifact), artifact))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsReadyWithoutVerify(string modelsRoot, string path, ModelArtifactDescriptor artifact)
    {
        // Not a hash: a file at the expected length whose receipt names the expected digest is
        // trusted. A file with no digest at all is present once its length is there.
        if (!IsPresentAtExpectedLength(path, artifact))
        {
            return false;
        }

        if (string.IsNullOrEmpty(artifact.ExpectedSha256))
        {
            return true;
        }

        // The receipt must match the expected length and the expected digest. The digest
        // comparison ignores case, so upper- and lower-case hex both match.
        StagedModelReceipt? receipt = StagedModelReceipt.TryRead(modelsRoot, artifact.FileName);
        return receipt is not null
            && receipt.Describes(artifact.ExpectedLength, null)
            && string.Equals(receipt.Sha256, artifact.ExpectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the file here is an earlier copy of a still-expected model: it exists, carries a
    /// receipt naming a different hash than the one expected now, and has the receipt's length.
    /// </summary>
    private static bool IsAnEarlierCopy(string modelsRoot, string path, ModelArtifactDescriptor artifact,
        VerificationResult verification)
    {
        // Needs an expected digest and a verification that found the file but did not accept it.
        // The receipt must then name a non-empty digest other than the expected one, and the file
        // must be exactly the length the receipt recorded.
        if (verification.Exists
            && verification.State is VerificationState.LengthMismatch or VerificationState.HashMismatch
            && !string.IsNullOrEmpty(artifact.ExpectedSha256))
        {
            StagedModelReceipt? receipt = StagedModelReceipt.TryRead(modelsRoot, artifact.FileName);
            if (receipt is not null
                && !string.IsNullOrEmpty(receipt.Sha256)
                && !string.Equals(receipt.Sha256, artifact.ExpectedSha256, StringComparison.OrdinalIgnoreCase)
                && StagedFile.LengthOrNull(path) == receipt.Length)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsPresentAtExpectedLength(string path, ModelArtifactDescriptor artifact) =>
        artifact.ExpectedLength is { } length && StagedFile.LengthOrNull(path) == length;

    private static void AddModelsCandidate(List<string> candidates, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Full paths are compared through HostPaths.AreEqual, so two spellings of one folder
        // collapse into one candidate.
        string full = Path.GetFullPath(path);
        if (candidates.Exists(existing => HostPaths.AreEqual(existing, full)))
        {
            return;
        }

        candidates.Add(full);
    }

    /// <summary>A stop the connection may recover from: no answer at all, a timeout, too many asks, or the
    /// server's own trouble; a refusal (another 4xx) is not.</summary>
    private static bool IsTransientStop(DownloadIncompleteException stop) =>
        stop.StatusCode is null or 408 or 429 or >= 500;

    /// <summary>
    /// Whether the models left to download do not fit on the drive; posts the refusal when they
    /// do not, and clears it when they do.
    /// </summary>
    private bool RunPreflight(long remainingBytes)
    {
        // Only what this choice brings counts against the drive.
        bool tools = ToolsAreIn?.Invoke() ?? true;
        // Example: if PreflightBytes gives 5 GB with the tools not in, ToolsBytesHere reports 300
        // MB and RuntimeBytes is 200 MB, then the smaller 200 MB is taken off, leaving 4.8 GB
        // required.
        long required = Brings.PreflightBytes(remainingBytes, tools);

        // What the verification components already occupy is not needed a second time.
        if (!tools)
        {
            long? stillToCome = ToolsBytesHere?.Invoke();
            if (stillToCome is > 0)
            {
                required -= Math.Min(stillToCome.Value, Brings.RuntimeBytes);
            }
        }

        // _modelsRoot is set here, because RunPreflight is only reached from ReattachAsync after
        // that check. A probe that returns null never refuses.
        long? available = _freeSpace.GetAvailableFreeBytes(_modelsRoot!);
        // Only strictly less free space refuses; exactly enough passes.
        if (available is { } spare && spare < required)
        {
            _dispatcher.Post(() =>
            {
                PreflightRefused = true;
                RefusalText = string.Create(
                    CultureInfo.InvariantCulture,
                    $"This drive has {ByteSize.Describe(available)} free, and about {ByteSize.Describe(required)} is needed to finish.");
            });
            return true;
        }

        _dispatcher.Post(() =>
        {
            PreflightRefused = false;
            RefusalText = null;
        });
        return false;
    }

    /// <summary>
    /// Puts the place each transfer will land onto its own row.
    /// </summary>
    private void PostDestination(DownloadArtifactRow row, string destination)
    {
        // A blank destination from the staging probe leaves the row's path as it was.
        if (string.IsNullOrWhiteSpace(destination))
        {
            return;
        }

        // Resolved on the calling thread; only the finished string is posted.
        string path = Path.GetFullPath(destination);
        _dispatcher.Post(() => row.SetDestinationPath(path));
    }

    // ── estimate ───────────────────────────────────────────────────────

    /// <summary>
    /// The strip, one entry a part. Exposed as the view and not a snapshot, because the strip is
    /// never replaced wholesale.
    /// </summary>
    public ReadOnlyObservableCollection<InstallPart> StripParts
        => _stripPartsView ??= new ReadOnlyObservableCollection<InstallPart>(_stripParts);

    /// <summary>
    /// What the strip should say, one entry per part that brings anything here, with its bytes and
    /// its state. An entry already drawn for the same part is reused.
    /// </summary>
    internal List<InstallPart> ReadModelStripParts(IEnumerable<InstallPart> drawn)
    {
        List<InstallPart> parts = [];
        // Each part's size counts only the files that come here, so a part holding only base
        // weights left on the rented machine drops off the strip.
        foreach (IDownloadListRow row in PartsSnapshot())
        {
            long bytes = 0;
            bool stages = false;
            foreach (DownloadArtifactRow file in row.Files)
            {
                if (!ComesHere(file))
                {
                    continue;
                }

                stages = true;
                bytes += Math.Max(file.Artifact.ExpectedLength, 0);
            }

            if (!stages)
            {
                continue;
            }

            // Reusing the drawn instance keeps its identity. When the Ids are unchanged,
            // SetTheStrip keeps the old entries, and these assignments are what bring the strip up
            // to date.
            InstallPart shownPart = drawn.FirstOrDefault(part => part.Id == row.Id) ?? new InstallPart(row.Id, row.Name);
            shownPart.Bytes = bytes;
            shownPart.Percent = row.IsComplete ? 100 : Math.Clamp(row.Percent, 0, 100);
            // States not listed, such as Pending or Checking, draw as Waiting.
            shownPart.State = row.State switch
            {
                DownloadRowState.Downloading => InstallPartState.Live,
                DownloadRowState.Paused => InstallPartState.Paused,
                DownloadRowState.Done or DownloadRowState.Vendored => InstallPartState.Done,
                DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing =>
                    InstallPartState.Failed,
                _ => InstallPartState.Waiting,
            };
            shownPart.Tip = row.Tip;
            parts.Add(shownPart);
        }

        return parts;
    }

    /// <summary>
    /// Gives each part its share of the strip by bytes, or an equal share when nothing has a size.
    /// </summary>
    internal static void ShareTheStrip(IReadOnlyList<InstallPart> parts)
    {
        // Example: parts of 3 GB and 1 GB take 0.75 and 0.25, and four parts with no bytes take
        // 0.25 each. An empty list skips the loop, so the zero count is never divided by.
        double total = parts.Sum(part => part.Bytes);
        foreach (InstallPart part in parts)
        {
            part.Share = total > 0 ? part.Bytes / total : 1.0 / parts.Count;
        }
    }

    /// <summary>
    /// Swaps in the drawn strip only when its entries changed. An update that kept the same
    /// identities reaches the entries that are already there through their numbers.
    /// </summary>
    internal static void SetTheStrip(ObservableCollection<InstallPart> strip, IReadOnlyList<InstallPart> wanted)
    {
        // Compared by Id sequence only, in order. A changed order or a changed set rebuilds the
        // whole collection.
        if (strip.Select(part => part.Id).SequenceEqual(wanted.Select(part => part.Id), StringComparer.Ordinal))
        {
            return;
        }

        strip.Clear();
        foreach (InstallPart part in wanted)
        {
            strip.Add(part);
        }
    }

    /// <summary>
    /// Refreshes the strip from the rows; only on the UI thread, which owns the strip.
    /// </summary>
    private void RefreshStripParts()
    {
        // Off the UI thread this returns without effect; the strip is redrawn by a later
        // notification that runs on the UI thread.
        if (!_dispatcher.CheckAccess())
        {
            return;
        }

        List<InstallPart> parts = ReadModelStripParts(_stripParts);
        ShareTheStrip(parts);
        SetTheStrip(_stripParts, parts);
    }

    /// <summary>
    /// The estimate the rows read their time left from. Kept, not rebuilt, because the readings
    /// compare against the ones before them. Settable for a test.
    /// </summary>
    internal DownloadTimeLeft TimeLeftEstimate
    {
        get => _timeLeftEstimate ??= new DownloadTimeLeft(_time);
        set => _timeLeftEstimate = value;
    }

    /// <summary>
    /// Work that is not a model's transfer but moves alongside it, counted into the estimate.
    /// </summary>
    internal Func<DownloadTimeLeftPart?>? Alongside { get; set; }

    /// <summary>
    /// Whether this machine's answer brings the runtime verification components. Absent, they
    /// are counted.
    /// </summary>
    internal Func<bool>? ToolsAreIn { get; set; }

    /// <summary>
    /// What the verification components already occupy on the disk.
    /// </summary>
    internal Func<long>? ToolsBytesHere { get; set; }

    /// <summary>
    /// Refreshes the estimate and hands every row its answer, on the UI thread.
    /// </summary>
    internal void EstimateTimeLeft()
    {
        if (!_dispatcher.CheckAccess())
        {
            // One post outstanding at a time.
            if (Interlocked.Exchange(ref _estimatePosted, 1) == 0)
            {
                // The flag is cleared before estimating, so a progress change during EstimateNow
                // can post one more refresh instead of being lost.
                _dispatcher.Post(() =>
                {
                    Volatile.Write(ref _estimatePosted, 0);
                    EstimateNow();
                });
            }

            return;
        }

        EstimateNow();
    }

    private void EstimateNow()
    {
        List<DownloadTimeLeftPart> parts = [];
        foreach (DownloadArtifactRow row in Rows)
        {
            // Rows with no positive known length, or not coming here, are left out of the
            // estimate. They still receive whatever the reading holds for their Id below.
            long expected = row.Artifact.ExpectedLength;
            if (expected <= 0
                || !row.IsDownloadable || !ComesHere(row))
            {
                // What is not transferring here does not count toward the estimate.
                continue;
            }

            // A row counts as moving only while Downloading and neither reconnecting nor stalled.
            // Its BlocksSetup flag is passed along with its bytes.
            parts.Add(new DownloadTimeLeftPart(
                row.Id,
                row.IsComplete ? expected : Math.Clamp(row.BytesDone, 0, expected),
                expected,
                row.State == DownloadRowState.Downloading && !row.IsReconnecting && !row.IsStalled,
                row.Artifact.BlocksSetup));
        }

        if (Alongside?.Invoke() is { } beside)
        {
            parts.Add(beside);
        }

        // The one estimate instance is reused, so each reading is made against the earlier ones;
        // it is kept in TimeLeft, and every row gets its own entry.
        TimeLeft = TimeLeftEstimate.Read(parts);
        foreach (DownloadArtifactRow row in Rows)
        {
            row.ShowTimeLeft(TimeLeft.For(row.Id));
        }
    }

    /// <summary>
    /// Starts every row that is startable now, as the owner's own start.
    /// </summary>
    internal Task StartAllAsync()
    {
        // Noted as the owner's start first, which clears IsHeldForAStop. No mayStart is passed, so
        // a hold does not cut this list short.
        NoteTheOwnersStart();
        return StartAsync(StartableRows());
    }

    /// <summary>
    /// Whether Download now is on offer.
    /// </summary>
    public bool ShowDownloadNow => CanDownloadNow();

    /// <summary>
    /// Resume wins when nothing runs and a paused row can restart. Otherwise the size is shown
    /// whenever startable rows have bytes left. Example: a 2 GB row with 0.5 GB done and a 1 GB row
    /// with none give about 2.5 GB.
    /// </summary>
    public string DownloadNowLabel =>
        !CanResumeAll
            ? RemainingDownloadBytes() > 0
                ? "Download now (about " + ByteSize.About(RemainingDownloadBytes()) + ")"
                : "Download now"
            : "Resume";

    public bool ShowDownloadDetails
    {
        get => _showDownloadDetails;
        set
        {
            if (SetProperty(ref _showDownloadDetails, value))
            {
                OnPropertyChanged(nameof(DownloadDetailsLabel));
            }
        }
    }

    public string DownloadDetailsLabel => ShowDownloadDetails
        ? "Hide details"
        : "Show details";

    [RelayCommand]
    private void ToggleDownloadDetails() => ShowDownloadDetails = !ShowDownloadDetails;

    /// <summary>
    /// CanExecute is CanDownloadNow, refreshed from NotifyBusyChanged and
    /// NotifyOverallProgressChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownloadNow))]
    private void DownloadNow() => RunTask = StartAllAsync();

    /// <summary>
    /// Needs an answer, a folder and room, nothing running, and at least one row StartableRows
    /// returns.
    /// </summary>
    private bool CanDownloadNow() =>
        CanTransfer && !IsBusy && StartableRows().Count > 0;

    private long RemainingDownloadBytes()
    {
        long total = 0;
        foreach (DownloadArtifactRow row in StartableRows())
        {
            long expected = row.Artifact.ExpectedLength;
            if (expected > 0)
            {
                // Clamped at zero, so a row reporting more bytes than expected never lowers the
                // total.
                total += Math.Max(0, expected - row.BytesDone);
            }
        }

        return total;
    }

    /// <summary>The rows that may start now; none while nothing may transfer.</summary>
    private IReadOnlyList<DownloadArtifactRow> StartableRows() =>
        CanTransfer
            ? Rows.Where(row => row.IsDownloadable && !row.IsComplete && StagesHere(row.Artifact) && !IsInFlight(row.Id))
                .ToList()
            : [];

    /// <summary>
    /// Starts the given rows and waits for those that block setup; the rest run in the background.
    /// </summary>
    /// <param name="mayStart">
    /// Whether this entrance is still the one to follow, asked before each start.
    /// </param>
    private async Task StartAsync(IReadOnlyList<DownloadArtifactRow> rows, Func<bool>? mayStart = null)
    {
        // Blocking rows go into setup and are awaited. The others go into after and are only kept
        // in BackgroundTask.
        var setup = new List<Task>();
        var after = new List<Task>();

        foreach (DownloadArtifactRow row in rows)
        {
            // A row already running, such as one started from its own button, is skipped rather
            // than started twice.
            if (IsInFlight(row.Id))
            {
                continue;
            }

            // Asked between every start, so a hold given while the list is starting stops the rest of it.
            if (mayStart is not null && !mayStart())
            {
                break;
            }

            (row.Artifact.BlocksSetup ? setup : after).Add(RunRowAsync(row));
        }

        // Nothing here waits on the transfers that do not block setup.
        BackgroundTask = after.Count == 0 ? Task.CompletedTask : Task.WhenAll(after);
        await Task.WhenAll(setup).ConfigureAwait(false);

        // Still on a worker thread, so through the dispatcher.
        _dispatcher.Post(() =>
        {
            // Runs after every blocking row has ended, so IsBusy and navigation are brought up to
            // date even if background rows are still running.
            RefreshBusy();
            RaiseNavigation();
        });
    }

    private async Task RunRowAsync(DownloadArtifactRow row)
    {
        // Each row's hold is its own, so Pause all stops every running transfer.
        DownloadPause pause = new();
        lock (_inFlightLock)
        {
            // Registered synchronously before any await, so IsInFlight and PauseRow see the row at
            // once and a second start finds it already running and returns.
            if (!_inFlight.TryAdd(row.Id, pause))
            {
                return;
            }
        }

        // Posted to the UI thread with the lock already released.
        _dispatcher.Post(() =>
        {
            lock (_inFlightLock)
            {
                IsBusy = _inFlight.Count > 0;
            }

            NotifyBusyChanged();
        });

        try
        {
            // The row is switched to Downloading on the UI thread first, and only then is the
            // transfer run on a worker through Task.Run.
            await MarshalBeginDownloadingAsync(row).ConfigureAwait(false);
            await Task.Run(() => StageAsync(row, pause)).ConfigureAwait(false);
        }
        finally
        {
            _dispatcher.Post(() =>
            {
                // The removal is posted, so the row stays in flight until the UI thread runs it.
                // IsBusy falls when the last entry goes, which releases the stay-awake hold.
                RemoveInFlight(row.Id);
                RaiseNavigation();
            });
        }
    }

    /// <summary>The download itself, on a worker thread, with the outcome posted back.</summary>
    private async Task StageAsync(DownloadArtifactRow row, DownloadPause pause)
    {
        // _modelsRoot is set here, because rows start only while CanTransfer holds or from a
        // reattach that resolved a root.
        string root = _modelsRoot!;
        string destination = _staging.DestinationFor(root, row.Artifact);
        PostedRowProgress progress = new(row, _dispatcher, _time);

        // A timeout or a transient drop waits and reconnects, up to the number of waits in
        // ReconnectWaits; after that the row is paused for somebody to resume.
        int attempt = 1;
        while (true)
        {
            // Example: attempts 1 to 3 may reconnect, after waits of 5 seconds, 30 seconds and 2
            // minutes. A fourth failure of the same kind falls through to the catch that does not
            // reconnect and pauses the row.
            bool mayReconnect = attempt <= ReconnectWaits.Count;
            try
            {
                DownloadResult result = await _downloader
                    .DownloadAsync(row.Artifact, destination, progress, pause, CancellationToken.None)
                    .ConfigureAwait(false);

                if (result.State == DownloadState.Paused)
                {
                    PostHeld(row, "Choose Resume to continue.");
                    break;
                }

                // The receipt is written before the row is marked done, so a later reattach can
                // accept the file from its length and receipt without hashing it.
                ModelFiles.WriteReceiptForLanded(root, row.Artifact, _time.GetUtcNow());
                _dispatcher.Post(row.MarkDone);
                break;
            }
            catch (OperationCanceledException) when (mayReconnect)
            {
                // False means the row was paused during the wait; the loop stops and the pause
                // stands.
                if (!await ReconnectAsync(row, pause, "The connection timed out.", attempt)
                    .ConfigureAwait(false))
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                PostHeld(row, "The connection timed out. Choose Resume to continue.");
                break;
            }
            catch (DownloadIncompleteException ex)
                when (mayReconnect && IsTransientStop(ex))
            {
                if (!await ReconnectAsync(row, pause, "The connection dropped.", attempt)
                    .ConfigureAwait(false))
                {
                    break;
                }
            }
            catch (DownloadIncompleteException)
            {
                PostHeld(row, "The connection dropped. Choose Resume to continue.");
                break;
            }
            catch (InsufficientDiskSpaceException ex)
            {
                // Lack of room fails the row and sets the page refusal, which stops further starts
                // until a folder with room is chosen or a preflight fits.
                _dispatcher.Post(() =>
                {
                    row.MarkFailed("There is not enough room on the chosen drive.", null);
                    PreflightRefused = true;
                    RefusalText = string.Create(
                        CultureInfo.InvariantCulture,
                        $"There is not enough room to finish: about {ByteSize.Describe(ex.RequiredBytes)} is needed and {ByteSize.Describe(ex.AvailableBytes)} is free.");
                });
                break;
            }
            catch (ArtifactVerificationException)
            {
                _dispatcher.Post(() => row.MarkFailed("The downloaded file did not verify.", "Choose Start now to fetch it again."));
                break;
            }
            catch (ArtifactNotDownloadableException)
            {
                // Only the state changes; WayOnFor then tells the owner the row is waiting for an
                // approved source.
                _dispatcher.Post(() => row.State = DownloadRowState.Blocked);
                break;
            }
            catch (Exception fault)
            {
                // The raw exception text stays out of the row; it goes to the diagnostics record.
                _dispatcher.Post(() => row.MarkFailed(UnexpectedStopCopy, "Choose Start now to try again."));
                // Written from the worker thread; RecordUnexpectedStop swallows its own failures.
                RecordUnexpectedStop(row, fault);
                break;
            }

            // Reached only after a reconnect that returned true.
            attempt++;
        }
    }

    /// <summary>
    /// Waits the next interval out, then reconnects (true) unless somebody paused the row while
    /// it waited, in which case the pause stands (false).
    /// </summary>
    private async Task<bool> ReconnectAsync(DownloadArtifactRow row, DownloadPause pause, string why, int attempt)
    {
        // Example: attempt 1 shows "Reconnecting (2 of 4)", counting the first try, so the last
        // reconnect reads "4 of 4".
        string caption = "Reconnecting (" + (attempt + 1) + " of "
                         + (ReconnectWaits.Count + 1) + ")";
        _dispatcher.Post(() => row.MarkReconnecting(why + " " + caption + ".", caption));

        if (!await WaitForReconnectAsync(ReconnectWaits[attempt - 1], pause).ConfigureAwait(false))
        {
            PostHeld(row, "Choose Resume to continue.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when the interval passed without the row being paused while it waited, false when
    /// somebody paused it.
    /// </summary>
    private async Task<bool> WaitForReconnectAsync(TimeSpan wait, DownloadPause pause)
    {
        using CancellationTokenSource stop = new();
        // The interval runs on the injected TimeProvider, while the pause is checked at least
        // every PauseLookInterval. A pause cancels the timer and reports false.
        Task waited = Task.Delay(wait, _time, stop.Token);
        while (!waited.IsCompleted)
        {
            if (pause.IsRequested)
            {
                await stop.CancelAsync().ConfigureAwait(false);
                return false;
            }

            await Task.WhenAny(waited, Task.Delay(PauseLookInterval)).ConfigureAwait(false);
        }

        // Checked once more after the wait, so a pause that lands in the last slice still stands.
        return !pause.IsRequested;
    }

    /// <summary>Posts the state a transfer is left in when it stops without finishing.</summary>
    private void PostHeld(DownloadArtifactRow row, string reason) =>
        _dispatcher.Post(() =>
        {
            // The answer may have changed while the transfer ran. A row no longer staged here is
            // shown on the rented machine, with no destination, instead of paused.
            if (StagesHere(row.Artifact))
            {
                row.MarkPaused(reason);
                return;
            }

            row.MarkOnTheRentedMachine();
            row.SetDestinationPath(null);
        });

    /// <summary>
    /// Writes a download stop no branch names to the diagnostics record. A record that cannot
    /// be written is ignored.
    /// </summary>
    private void RecordUnexpectedStop(DownloadArtifactRow row, Exception fault)
    {
        try
        {
            ITechnicalRecord? record = _technicalRecord;
            if (record is null)
            {
                return;
            }

            // Kept apart from the row, which shows only the fixed copy; the full exception text
            // goes only here.
            record.Write(DownloadFaultRecordKind,
            [
                "A download stopped for a reason no other branch names (DownloadManagerStep.RunRowAsync)",
                .. RecordContext(),
                Line("Part", row.Name),
                Line("File", row.Id),
                Line("Exception", fault.GetType().FullName ?? fault.GetType().Name),
                Line("Message", fault.Message),
                "The exception whole, with any inner exception and the stack trace:",
                fault.ToString(),
            ]);
        }
        catch (Exception)
        {
            // Ignored: the row already says what happened.
        }
    }

    /// <summary>
    /// What the download list drew against what it holds, for the diagnostics record.
    /// </summary>
    internal sealed record DrawnRows(int Held, int Drawn, int Distinct, int NotHeld, IReadOnlyList<string> Order);

    private void OnRowProgressPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The estimate and the totals follow a row's progress and state.
        if (e.PropertyName is nameof(DownloadArtifactRow.BytesDone) or nameof(DownloadArtifactRow.Percent)
            or nameof(DownloadArtifactRow.State) or nameof(DownloadArtifactRow.IsComplete))
        {
            // Only changes to progress, state or completion refresh the estimate and the totals;
            // other property names are ignored.
            EstimateTimeLeft();
            NotifyOverallProgressChanged();
        }
    }

    private void NotifyOverallProgressChanged()
    {
        // The strip, the totals and the Download now command are refreshed together, since each
        // reads the same row states.
        RefreshStripParts();
        OnPropertyChanged(nameof(OverallPercent));
        OnPropertyChanged(nameof(OverallProgressLabel));
        OnPropertyChanged(nameof(RequiredForTrainingReady));
        OnPropertyChanged(nameof(AllExpectedModelsPresent));
        OnPropertyChanged(nameof(HasOwnerActionableDownloads));
        OnPropertyChanged(nameof(HasNonActionableMissingModels));
        OnPropertyChanged(nameof(ShowDownloadNow));
        OnPropertyChanged(nameof(DownloadNowLabel));
        DownloadNowCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowRentedCardInstead));
    }

    private void RaiseNavigation()
    {
        // Properties are refreshed before NavigationChanged fires, so its listeners read current
        // values.
        NotifyBusyChanged();
        NotifyOverallProgressChanged();
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Marshals the switch to Downloading onto the dispatcher and waits for it.</summary>
    private Task MarshalBeginDownloadingAsync(DownloadArtifactRow row)
    {
        // Already on the UI thread, the switch happens directly and synchronously.
        if (_dispatcher.CheckAccess())
        {
            row.BeginDownloading();
            RaiseNavigation();
            return Task.CompletedTask;
        }

        // On a worker: the row must read Downloading before the first download read is issued.
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The completion source runs its continuations asynchronously, so the waiting worker does
        // not resume inside this posted callback. A throw from BeginDownloading faults the task,
        // so RunRowAsync skips the download and goes to its finally.
        _dispatcher.Post(() =>
        {
            try
            {
                row.BeginDownloading();
                RaiseNavigation();
                done.SetResult();
            }
            catch (Exception failure)
            {
                done.SetException(failure);
            }
        });

        return done.Task;
    }

    private void StartRow(DownloadArtifactRow row)
    {
        if (!CanStartRow(row))
        {
            return;
        }

        NoteTheOwnersStart();

        // Before the worker thread is scheduled, so a second click cannot start it twice.
        row.BeginStarting();
        // Not awaited. The transfer's end is seen through RemoveInFlight and the row's own state.
        _ = RunRowAsync(row);
    }

    /// <summary>
    /// IsStarting closes the gap between a click and RunRowAsync registering the row.
    /// </summary>
    private bool CanStartRow(DownloadArtifactRow row) =>
        CanTransfer && row.IsDownloadable && !row.IsComplete && !row.IsStarting
            && StagesHere(row.Artifact) && !IsInFlight(row.Id);

    /// <summary>
    /// Whether nothing runs and at least one paused row could start again.
    /// </summary>
    public bool CanResumeAll =>
        !IsBusy && Rows.Any(row => row.State == DownloadRowState.Paused && CanStartRow(row));

    /// <summary>
    /// Starts every paused row again, from a snapshot of the paused rows.
    /// </summary>
    [RelayCommand]
    private void ResumeAll()
    {
        // Copied with ToArray, so state changes StartRow makes cannot change which rows the loop
        // visits.
        foreach (DownloadArtifactRow row in Rows
            .Where(row => row.State == DownloadRowState.Paused)
            .ToArray())
        {
            StartRow(row);
        }
    }

    /// <summary>
    /// Tells every transfer this page is still running to stop after its current chunk.
    /// </summary>
    [RelayCommand]
    private void PauseAll()
    {
        DownloadPause[] held;
        lock (_inFlightLock)
        {
            // The handles are copied under the lock and requested outside it. A transfer
            // registered after the copy is not asked to pause.
            held = [.. _inFlight.Values];
        }

        foreach (DownloadPause pause in held)
        {
            // StageAsync sees the request as a Paused result, or the reconnect wait notices it,
            // and the row is left paused.
            pause.Request();
        }
    }

    /// <summary>Asks one row's transfer to stop after its current chunk, if it is running at all.</summary>
    private void PauseRow(DownloadArtifactRow row)
    {
        DownloadPause? held;
        lock (_inFlightLock)
        {
            _inFlight.TryGetValue(row.Id, out held);
        }

        held?.Request();
    }

    private bool CanPauseRow(DownloadArtifactRow row) => IsInFlight(row.Id);

    private bool IsInFlight(string id)
    {
        lock (_inFlightLock)
        {
            return _inFlight.ContainsKey(id);
        }
    }

    private void RemoveInFlight(string id)
    {
        lock (_inFlightLock)
        {
            _inFlight.Remove(id);
            // IsBusy is set inside the lock so the flag matches the count. Its change handler then
            // takes or drops the stay-awake hold.
            IsBusy = _inFlight.Count > 0;
        }

        NotifyBusyChanged();
    }

    /// <summary>Recomputes <see cref="IsBusy"/> from the in-flight set.</summary>
    private void RefreshBusy()
    {
        lock (_inFlightLock)
        {
            IsBusy = _inFlight.Count > 0;
        }

        NotifyBusyChanged();
    }

    /// <summary>
    /// Every page-level property and command whose answer reads <see cref="IsBusy"/>, and each
    /// row's transport commands.
    /// </summary>
    private void NotifyBusyChanged()
    {
        OnPropertyChanged(nameof(ShowBandwidth));
        OnPropertyChanged(nameof(CanResumeAll));
        OnPropertyChanged(nameof(TransfersLead));
        OnPropertyChanged(nameof(ShowDownloadNow));
        OnPropertyChanged(nameof(DownloadNowLabel));
        DownloadNowCommand.NotifyCanExecuteChanged();
        foreach (DownloadArtifactRow row in Rows)
        {
            // Each row's commands read IsInFlight and CanTransfer, so its buttons are re-evaluated
            // too.
            row.StartNowCommand?.NotifyCanExecuteChanged();
            row.PauseNowCommand?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Passes a transfer's progress to its row on the UI thread, at most once every
    /// <see cref="IntervalMs"/> milliseconds, and always the final report.
    /// </summary>
    private sealed class PostedRowProgress : IProgress<JobProgress>
    {
        /// <summary>
        /// Reports arriving faster than this are coalesced; only the latest value is kept.
        /// </summary>
        private const long IntervalMs = 250;

        private readonly DownloadArtifactRow _row;
        private readonly IUiDispatcher _dispatcher;
        private readonly TimeProvider _time;
        private long _lastPostMs;
        private JobProgress? _pending;
        private int _flushScheduled;
        private readonly object _gate = new();

        public PostedRowProgress(DownloadArtifactRow row, IUiDispatcher dispatcher, TimeProvider time)
        {
            _row = row;
            _dispatcher = dispatcher;
            _time = time;
        }

        public void Report(JobProgress value)
        {
            // Example: reports at 0, 100 and 200 ms post the first at once and defer the other two
            // into one flush carrying the 200 ms value. A report marked Done posts at once.
            long now = _time.GetUtcNow().ToUnixTimeMilliseconds();
            bool flushNow;
            lock (_gate)
            {
                _pending = value;
                flushNow = value.Done || now - _lastPostMs >= IntervalMs;
            }

            if (flushNow)
            {
                Flush(now);
                return;
            }

            // A report held back is posted later, so the last one is never lost.
            if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) == 0)
            {
                // Only one deferred flush is outstanding at a time; later held-back reports just
                // overwrite _pending and go out with it.
                _dispatcher.Post(FlushDeferred);
            }
        }

        private void FlushDeferred()
        {
            // Cleared before flushing, so a report that arrives during the flush can schedule
            // another.
            Interlocked.Exchange(ref _flushScheduled, 0);
            Flush(_time.GetUtcNow().ToUnixTimeMilliseconds());
        }

        private void Flush(long now)
        {
            JobProgress? snapshot;
            lock (_gate)
            {
                snapshot = _pending;
                // Null only before the first report.
                if (snapshot is null)
                {
                    return;
                }

                _lastPostMs = now;
            }

            // The captured snapshot is what gets applied, even if newer reports replace _pending
            // before the post runs.
            _dispatcher.Post(() => _row.Apply(snapshot));
        }
    }
}
