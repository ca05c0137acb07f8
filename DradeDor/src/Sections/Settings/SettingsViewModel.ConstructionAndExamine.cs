/*
 * Gathers the settings screen's state behind one bindable object: storage figures, repair and
 * maintenance commands, model downloads, cloud options and the latest photograph-tools check. The
 * constructor rejects eight required services, keeps the optional ones, subscribes to their change
 * events and builds commands whose can-execute checks combine the maintenance-running flag with
 * the availability values. Photo-check findings come from the highest-named examine-*.log file in
 * the technical-record folder, whose header gives the recorded time and whose body gives the
 * reason. A not-installed finding dated no later than an install made in this session is shown as
 * belonging to the past, and it offers no install.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.FirstRun;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Notifications;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Update;
using DradeDor.Sections.Machine;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Consent;
using DradeDor.Sections.CloudRegion;
using DradeDor.Wizard;
using Calletec.Core.Rendering.OutputMark;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.OutputMark;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Pipeline;
using Calletec.Telemetry;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace DradeDor.Sections.Settings;

public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Starts as an empty array rather than null, so a binding can enumerate it before any rows are
    /// assigned.
    /// </summary>
    public IReadOnlyList<FeatureRowViewModel> FeatureRows { get; private set; } = Array.Empty<FeatureRowViewModel>();

    public ObservableCollection<string> MaintenanceLines { get; } = new ObservableCollection<string>();

    public MaintenanceProgressViewModel MaintenanceProgress { get; } = new MaintenanceProgressViewModel();

    public ObservableCollection<string> TechnicalLines { get; } = new ObservableCollection<string>();

    /// <summary>
    /// Starts empty, so reading it before any save gives an empty note rather than null.
    /// </summary>
    private string _crashReportsSaveNote = string.Empty;

    /// <summary>
    /// Whether this build offers the one-click crash-report opt-in at all: the row exists exactly when
    /// a DSN was stamped into the build.
    /// </summary>
    public bool OffersCrashReports { get; set; } = SentryCrashGate.ReadDsn() is not null;

    /// <summary>
    /// The declared countries offered in the "Made in" choice.
    /// </summary>
    public IReadOnlyList<DeclaredCountry.Named> OutputMarkCountries { get; } = DeclaredCountry.Names;

    private readonly Lock _figuresGate = new();

    /// <summary>
    /// Starts as an empty list, so reading it before any tools check has run finds no out-of-date
    /// components.
    /// </summary>
    private IReadOnlyList<RuntimeComponent> _outOfDateTools = Array.Empty<RuntimeComponent>();

    private readonly Lock _toolsCheckGate = new();

    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any check has been started
    /// returns at once.
    /// </summary>
    private Task _toolsCheck = Task.CompletedTask;

    /// <summary>
    /// Training tools are considered for this machine until a different intent is assigned.
    /// </summary>
    private ComputeIntent _trainingToolsFor = ComputeIntent.ThisMachine;

    /// <param name="maintenance">The operation behind the repair rows that act on a corrupt install.</param>
    public SettingsViewModel(
        ReadingModeViewModel reading,
        IAppDataPaths paths,
        IDataRootStore dataRoot,
        IFreeSpaceProbe freeSpace,
        IDirectorySizeProbe sizeProbe,
        ISettingsMaintenance maintenance,
        IUiDispatcher dispatcher,
        ActivityAreaViewModel activity,
        IRunState? runInFlight = null,
        ITechnicalRecord? technicalRecord = null,
        ILinkLauncher? links = null,
        ITextClipboard? clipboard = null,
        TimeProvider? clock = null,
        IDiskReclaim? reclaim = null,
        ISupersededModels? superseded = null,
        IModelFetchPreview? fetchPreview = null,
        IEntitlementWatch? entitlements = null,
        INvidiaSmiShim? nvidiaSmi = null,
        IGpuSelectionStore? graphicsCards = null,
        IMachineCardInventory? cardInventory = null,
        bool showFullSettingsSurface = false,
        IModelsLocation? modelsLocation = null,
        IDataRootLocation? dataRootLocation = null,
        IAppRelaunch? relaunch = null,
        ISettingsStore? settingsStore = null,
        DownloadManagerStep? modelDownloads = null,
        IComputeIntentStore? computeIntent = null,
        CloudGpuViewModel? cloudGpu = null,
        IHostingerOAuthFlow? hostingerOAuth = null,
        IHostingerOAuthTokenStore? hostingerTokens = null,
        ICloudGpuProviderChoiceStore? providerChoice = null,
        INoticeBox? notice = null,
        IModelConsentCatalogue? modelConsents = null,
        IOutputMarkProfile? outputMark = null,
        IWorkInProgress? work = null,
        IJobJournal? journal = null,
        IDataRootMoveConfirmation? dataRootMoveConfirmation = null,
        ICalletecCloudTierCatalog? calletecCloudTiers = null,
        CalletecCloudAnswerAvailability? cloudAnswers = null,
        IPhotographToolsInstall? photographTools = null,
        IWizardProjectDraft? draft = null,
        DradeDor.Onboarding.HardwareCertificationStep? hardware = null,
        ICalletecCloudPlacementStore? cloudPlacement = null,
        CloudHomeRegionSource? cloudHomeRegion = null,
        Func<IRuntimeResolver>? runtimeResolver = null,
        EmailNotifications? emailNotifications = null,
        ModelImprovements? improvements = null,
        FeatureDownloads? features = null,
        IMeteredConnection? metered = null,
        IModelChoiceService? modelChoice = null,
        IVerifiedDownloader? verifiedDownloader = null)
    {
        // Only these eight services are required and throw ArgumentNullException when null. Every
        // later parameter defaults to null, and its feature is either dropped or given a
        // placeholder.
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(dataRoot);
        ArgumentNullException.ThrowIfNull(freeSpace);
        ArgumentNullException.ThrowIfNull(sizeProbe);
        ArgumentNullException.ThrowIfNull(maintenance);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(activity);

        Reading = reading;
        _paths = paths;
        _dataRoot = dataRoot;
        _freeSpace = freeSpace;
        _sizeProbe = sizeProbe;
        _maintenance = maintenance;
        _dispatcher = dispatcher;
        _activity = activity;

        _notice = notice;

        // Re-raises IsAsking whenever a question is posted or withdrawn. Without a notice box,
        // IsAsking always stays false.
        if (notice != null) {
            notice.Changed += OnNoticeChanged;
        }

        _outputMark = outputMark;

        // Falls back to the system clock, so the examine boundary and its local-time lines still
        // have a time source when none is injected.
        _timeProvider = clock ?? TimeProvider.System;
        _runState = runInFlight;
        _work = work;
        _technicalRecord = technicalRecord;
        _reclaim = reclaim;
        _superseded = superseded;
        _fetchPreview = fetchPreview;
        _entitlements = entitlements;
        _relaunch = relaunch;
        // The null-conditional call means that, on a build without a relaunch service, executing
        // the command does nothing even when CanRestartNow allows it.
        RestartNowCommand = new RelayCommand(() => _relaunch?.Relaunch(), () => CanRestartNow);

        _modelsLocation = modelsLocation;
        _dataRootLocation = dataRootLocation;
        _dataRootMoveConfirmation = dataRootMoveConfirmation;
        _draft = draft;
        _runtimeResolver = runtimeResolver;
        _settingsStore = settingsStore;
        // Without a settings store, crash-report consent starts as not given.
        _crashReportsConsent = settingsStore?.CrashReportsConsent ?? false;
        _modelDownloads = modelDownloads;
        _computeIntent = computeIntent;

        // An injected availability wins. Otherwise one is built from the tier catalogue, which may
        // itself be null, on the shared dispatcher.
        CloudAnswers = cloudAnswers
            ?? CalletecCloudAnswerAvailability.FromCatalog(calletecCloudTiers, dispatcher);

        // The shared Ungated instance is not subscribed to. Only other instances get the property
        // and sign-in-cancelled handlers, and the latter only when they carry a sign-in.
        if (!ReferenceEquals(CloudAnswers, CalletecCloudAnswerAvailability.Ungated)) {
            CloudAnswers.PropertyChanged += OnCloudAnswersChanged;

            var signIn = CloudAnswers.SignIn;

            if (signIn is not null) {
                signIn.Cancelled += OnCloudSignInCancelled;
            }
        }

        // Two subscriptions are made: navigation changes and progress property changes reach the
        // card through separate handlers.
        if (_modelDownloads != null) {
            _modelDownloads.NavigationChanged += OnModelDownloadsChanged;
            _modelDownloads.PropertyChanged += OnModelDownloadsProgressChanged;
        }

        // These three helpers each take their optional services, which may be null, and wire up
        // their own sections.
        ConnectEmail(emailNotifications);

        ConnectImprovements(improvements);

        ConnectFeatures(features, metered, modelChoice, verifiedDownloader);

        _hardware = hardware;

        // Both the certification step's own properties and its rows collection are watched,
        // because rows can change without any property changing.
        if (_hardware != null) {
            _hardware.PropertyChanged += OnHardwareChanged;
            _hardware.Rows.CollectionChanged += OnHardwareRowsChanged;
        }

        // The full settings surface is shown only when the caller asks for it, and it defaults to
        // hidden.
        ShowsAdvanced = showFullSettingsSurface;

        // Starts from what the process itself reports. ShowHonouredOverrides can later replace it
        // with the set measured on the startup path.
        HonouredOverrides = DiagnosticsOverrideList.FromProcess();
        NoteJournal(journal);

        // The examine command must exist before RefreshExamineRecord runs, since that method calls
        // NotifyCanExecuteChanged on it and would otherwise dereference null.
        _examineToolsCommand = new AsyncRelayCommand(ExamineToolsAsync, CanExamineTools);
        RefreshExamineRecord();

        // Uses the same clock fallback as _timeProvider, so both share one time source when a
        // clock is injected.
        Record = new TechnicalRecordNoticeViewModel(clock ?? TimeProvider.System, links, clipboard, dispatcher);
        // An injected inventory wins. Otherwise one is wrapped around the nvidia-smi shim. With
        // neither, there is no inventory.
        IMachineCardInventory? inventory = cardInventory
            ?? (nvidiaSmi is not null ? new NvidiaSmiCardInventory(nvidiaSmi) : null);
        // The graphics-card section needs both an inventory and a selection store; if either is
        // missing, the section is null and the view has nothing to bind.
        GraphicsCard = inventory is not null && graphicsCards is not null
            ? new GraphicsCardSettingsViewModel(inventory, graphicsCards, notice)
            : null;
        WhereJobsRun = new WhereJobsRunViewModel(cloudPlacement, cloudHomeRegion);
        // Without a consent catalogue, a not-connected placeholder is bound instead of null.
        ModelsAndConsents = modelConsents is null
            ? ModelsAndConsentsViewModel.NotConnected()
            : new ModelsAndConsentsViewModel(modelConsents, notice, dispatcher);

        // The property pattern also rejects null, so CloudGpu is non-null only for a view model
        // that reports itself available.
        CloudGpu = cloudGpu is { IsAvailable: true } ? cloudGpu : null;

        if (CloudGpu is not null) {
            CloudGpu.PropertyChanged += OnCloudGpuPropertyChanged;
        }

        // Each open command is enabled only while its target surface has been assigned.
        _openMachineCommand = new RelayCommand(OpenMachine, () => _machine is not null);
        _openCloudGpuCommand = new RelayCommand(OpenCloudGpu, () => _cloudGpuSurface is not null);

        _hostingerOAuth = hostingerOAuth;
        _hostingerTokens = hostingerTokens;
        _providerChoice = providerChoice;
        // Asking to disconnect and disconnecting share the CanDisconnectHostinger gate, so the
        // question is never offered when the disconnect itself could not run.
        ConnectHostingerCommand = new AsyncRelayCommand(ConnectHostingerAsync, () => CanConnectHostinger);
        DisconnectHostingerCommand = new AsyncRelayCommand(DisconnectHostingerAsync, () => CanDisconnectHostinger);
        AskToDisconnectHostingerCommand = new RelayCommand(AskToDisconnectHostinger, () => CanDisconnectHostinger);

        // Run, work and draft changes are observed so that gates depending on them can be
        // re-evaluated.
        if (_runState is not null) {
            _runState.Changed += OnRunInFlightChanged;
        }

        if (_work is not null) {
            _work.PropertyChanged += OnWorkChanged;
        }

        if (_draft is not null) {
            _draft.Changed += OnDraftChanged;
        }

        WatchPhotographTools(photographTools);

        if (_entitlements is not null) {
            _entitlements.Changed += OnEntitlementsChanged;
        }

        // A placeholder until the first recalculation lands.
        _storage = new StorageSummary(ResolveRoot(), TotalApp: null, Free: null);

        // Both fields take the same reading, so at construction the state last summarised and the
        // state handed out agree.
        _dataFolderNotPrivateAtLastSummary = DataFolderNotPrivate;
        _dataFolderNotPrivateHandedOut = _dataFolderNotPrivateAtLastSummary;

        // Storage figures cannot be re-measured while a maintenance act runs.
        _refreshStorageCommand = new AsyncRelayCommand(RefreshStorageAsync, () => !IsMaintenanceRunning);

        // Choosing a models folder needs the location service and an available models folder, and
        // no running maintenance.
        _chooseModelsFolderCommand = new AsyncRelayCommand(
            ChooseModelsFolderAsync,
            () => !IsMaintenanceRunning && _modelsLocation is not null && ModelsFolderAvailability.IsAvailable);
        // Moving models back under the data root is offered only while they currently sit
        // elsewhere.
        _useDataRootForModelsCommand = new RelayCommand(
            UseDataRootForModels,
            () => !IsMaintenanceRunning && ModelsAreElsewhere && ModelsFolderAvailability.IsAvailable);
        _chooseDataRootCommand = new AsyncRelayCommand(
            ChooseDataRootAsync,
            () => _dataRootLocation is not null && DataRootChangeAvailability.IsAvailable);

        // DataRootChangeAvailability is computed and has no notifications of its own. This handler
        // re-raises it whenever one of its inputs changes.
        this.PropertyChanged += OnDataRootChangeGateChanged;

        // All three repair entry points share the maintenance gate. The scoped one also needs
        // ShowsScopedRepair.
        _repairCommand = new AsyncRelayCommand(
            RepairAsync,
            () => !IsMaintenanceRunning && MaintenanceAvailability.IsAvailable);
        _askToRepairCommand = new AsyncRelayCommand(
            AskToRepairAsync,
            () => !IsMaintenanceRunning && MaintenanceAvailability.IsAvailable);
        _scopedRepairCommand = new AsyncRelayCommand(
            ScopedRepairAsync,
            () => !IsMaintenanceRunning && MaintenanceAvailability.IsAvailable && ShowsScopedRepair);
        _repairReturnCommand = new RelayCommand(
            ReturnFromRepair,
            () => ShowsRepairReturn && _repairReturn is not null);
        // Passes the maintenance act and the FetchingModels value to RunMaintenanceAsync along
        // with the command's cancellation token.
        _fetchOptionalModelsCommand = new AsyncRelayCommand(
            ct => RunMaintenanceAsync(_maintenance.FetchOptionalModelsAsync, FetchingModels, ct),
            () => !IsMaintenanceRunning && MaintenanceAvailability.IsAvailable);
        // Models and runtime removal share one confirmation path and differ only in the
        // ReclaimScope they pass.
        _removeModelsCommand = new AsyncRelayCommand(
            ct => AskToRemoveAsync(ReclaimScope.Models, ct),
            () => !IsMaintenanceRunning && RemovalAvailability.IsAvailable);
        _removeRuntimeCommand = new AsyncRelayCommand(
            ct => AskToRemoveAsync(ReclaimScope.Runtime, ct),
            () => !IsMaintenanceRunning && RemovalAvailability.IsAvailable);

        _fetchModelsCommand = new AsyncRelayCommand(
            AskToFetchModelsAsync,
            () => !IsMaintenanceRunning && ReplaceAvailability.IsAvailable);
        // Removing or restoring previous models also needs HasPreviousModels, so both stay
        // disabled when nothing has been superseded.
        _removePreviousCommand = new AsyncRelayCommand(
            AskToRemovePreviousAsync,
            () => !IsMaintenanceRunning && RemovalAvailability.IsAvailable && HasPreviousModels);
        _restorePreviousCommand = new AsyncRelayCommand(
            AskToRestorePreviousAsync,
            () => !IsMaintenanceRunning && RestoreAvailability.IsAvailable && HasPreviousModels);
        // Confirming needs an open prompt and no running maintenance. Cancelling is always
        // enabled, so a prompt can be dismissed at any time.
        _confirmPromptCommand = new AsyncRelayCommand(ConfirmPromptAsync, () => !IsMaintenanceRunning && IsPromptOpen);
        _cancelPromptCommand = new RelayCommand(ClosePrompt);
        _resetMachineSetupCommand = new AsyncRelayCommand(
            AskToResetMachineSetupAsync,
            () => ResetMachineSetupAvailability.IsAvailable);

        // Fifteen commands: the twelve of the run-gated list, plus storage refresh and the two
        // folder choosers.
        _allCommands = new[]
        {
            _refreshStorageCommand, _repairCommand, _askToRepairCommand, _scopedRepairCommand,
            _examineToolsCommand, _fetchOptionalModelsCommand, _removeModelsCommand, _removeRuntimeCommand,
            _fetchModelsCommand, _removePreviousCommand, _restorePreviousCommand, _confirmPromptCommand,
            _chooseModelsFolderCommand, _chooseDataRootCommand, _resetMachineSetupCommand
        };

        // Twelve commands: the list above without storage refresh, the models-folder chooser and
        // the data-root chooser.
        _runGatedCommands = new[]
        {
            _repairCommand, _askToRepairCommand, _scopedRepairCommand, _examineToolsCommand,
            _fetchOptionalModelsCommand, _removeModelsCommand, _removeRuntimeCommand,
            _fetchModelsCommand, _removePreviousCommand, _restorePreviousCommand, _confirmPromptCommand,
            _resetMachineSetupCommand
        };

        // The first recalculation replaces the placeholder above.
        _ = RefreshFiguresAsync(CancellationToken.None);
    }

    /// <summary>
    /// The graphics-card section, or null on a build with no card inventory or selection store wired in.
    /// </summary>
    public GraphicsCardSettingsViewModel? GraphicsCard { get; }

    /// <summary>
    /// Whether a change of where work is kept may start right now. It is withheld while a repair or
    /// another maintenance act is running.
    /// </summary>
    public Availability DataRootChangeAvailability => !IsMaintenanceRunning
        ? DataRootAvailability
        : Availability.Withheld(
            IsRepairRunning
                ? "Calletec is being repaired. Change where work is kept once the repair finishes."
                : "Calletec is measuring or changing what is kept here. Change where work is kept once that finishes.");

    /// <summary>Whether anything currently sits in the notice box.</summary>
    public bool IsAsking => _notice?.Current is not null;

    /// <summary>
    /// Any of the three inputs changing raises DataRootChangeAvailability. For example,
    /// IsMaintenanceRunning turning false lets a bound view switch from the withheld sentence back
    /// to DataRootAvailability.
    /// </summary>
    private void OnDataRootChangeGateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IsMaintenanceRunning)
            || e.PropertyName == nameof(IsRepairRunning)
            || e.PropertyName == nameof(DataRootAvailability))
        {
            OnPropertyChanged(nameof(DataRootChangeAvailability));
        }
    }

    /// <summary>
    /// A question being posted or taken back, announced on the UI thread.
    /// </summary>
    private void OnNoticeChanged(object? sender, EventArgs e)
    {
        // Events raised off the UI thread are posted to it rather than raised in place. Post
        // returns before the notification is delivered.
        if (!_dispatcher.CheckAccess()) {
            _dispatcher.Post(() => OnPropertyChanged(nameof(IsAsking)));
            return;
        }

        OnPropertyChanged(nameof(IsAsking));
    }

    /// <summary>
    /// The diagnostics overrides this process honoured.
    /// </summary>
    public DiagnosticsOverrideList HonouredOverrides { get; private set; }

    /// <summary>
    /// Carries the set the startup path measured.
    /// </summary>
    internal void ShowHonouredOverrides(HonouredOverrideSet set)
        => HonouredOverrides = DiagnosticsOverrideList.From(set);

    /// <summary>
    /// The sentence shown when the job journal's library is unavailable, or null when it is available.
    /// </summary>
    public string? JournalLibrarySentence { get; private set; }

    /// <summary>
    /// Carries the journal's standing.
    /// </summary>
    internal void NoteJournal(IJobJournal? journal)
        => JournalLibrarySentence = journal is { LibraryAvailable: false } ? JournalLibraryUnavailableSentence : null;

    /// <summary>
    /// The most recent examine reason held in the technical-record folder, or null while none remains.
    /// </summary>
    public string? LastExamineReason { get; private set; }

    /// <summary>
    /// Whether a finding is held.
    /// </summary>
    public bool HasExamineRecord => !string.IsNullOrWhiteSpace(LastExamineReason);

    /// <summary>
    /// The one-line lead shown for the recorded reason.
    /// </summary>
    public string? LastExamineLead { get; private set; }

    /// <summary>
    /// Whether the recorded finding offers a way of changing its own cause from this card, which only
    /// the absent-toolset finding does.
    /// </summary>
    public bool OffersExamineInstall { get; private set; }

    /// <summary>
    /// Whether the whole finding is in front of the user rather than its one-line lead.
    /// </summary>
    public bool ShowExamineDetails {
        get => _showExamineDetails;
        set {
            // An unchanged value returns early, so no redundant notification reaches the view.
            if (_showExamineDetails == value) {
                return;
            }

            _showExamineDetails = value;
            OnPropertyChanged(nameof(ShowExamineDetails));
        }
    }

    /// <summary>
    /// Runs the scoped repair for the missing photograph tools the recorded finding names.
    /// </summary>
    public IAsyncRelayCommand ExamineToolsCommand => _examineToolsCommand;

    /// <summary>
    /// Re-reads the record folder and updates the finding shown.
    /// </summary>
    public void RefreshExamineRecord()
    {
        // A null or absent folder yields no finding, which clears the reason and lead below.
        var finding = ReadLatestExamine(_technicalRecord?.FolderPath);
        LastExamineReason = finding?.Reason;

        // Whether the finding is the absent-toolset kind decides both the lead text and whether
        // the install action is offered.
        var notInstalled = IsRuntimeNotInstalledExamine(LastExamineReason);

        // A not-installed finding from before the last install is no longer offered as one.
        if (notInstalled && ExamineIsFromBeforeInstall(finding?.RecordedAt))
        {
            // The stale case names when the finding was taken, in the clock's local zone, and
            // never offers an install.
            LastExamineLead = ExamineBeforeInstallLine(finding?.RecordedAt, _timeProvider.LocalTimeZone);
            OffersExamineInstall = false;
        }
        else
        {
            // A current finding gets its plain first line. The install action is offered only for
            // the not-installed kind.
            LastExamineLead = PlainExamineLine(LastExamineReason);
            OffersExamineInstall = notInstalled;
        }

        // All four derived values are raised together. The command is re-evaluated because
        // CanExamineTools reads OffersExamineInstall.
        OnPropertyChanged(nameof(LastExamineReason));
        OnPropertyChanged(nameof(HasExamineRecord));
        OnPropertyChanged(nameof(LastExamineLead));
        OnPropertyChanged(nameof(OffersExamineInstall));
        _examineToolsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Records the moment an install closed the not-installed finding.
    /// </summary>
    private void NoteExamineClosedByInstall()
    {
        // The boundary is taken in UTC, matching the UTC time parsed from a record header.
        _examineClosedByInstallAt = _timeProvider.GetUtcNow();
        RefreshExamineRecord();
    }

    /// <summary>
    /// Whether a recorded examine finding is older than the last install this session. An undated
    /// finding counts as older.
    /// </summary>
    private bool ExamineIsFromBeforeInstall(DateTimeOffset? recordedAt)
    {
        // Without an install in this session, every finding counts as current.
        if (_examineClosedByInstallAt is not { } boundary)
        {
            return false;
        }

        // A finding with no readable date is treated as older than the install.
        if (recordedAt is not { } taken)
        {
            return true;
        }

        // A record newer than the boundary spends it.
        if (taken > boundary)
        {
            // A record taken after the install clears the boundary. For example, with an install
            // at 10:00, a record from 09:55 returns true and a record from 10:05 returns false and
            // clears the boundary, so later refreshes treat every finding as current.
            _examineClosedByInstallAt = null;
            return false;
        }

        // A record taken at exactly the boundary also counts as from before the install.
        return true;
    }

    /// <summary>
    /// The lead line for a finding from before the last install, naming when it was taken if known.
    /// </summary>
    internal static string ExamineBeforeInstallLine(DateTimeOffset? takenAt, TimeZoneInfo? zone = null)
    {
        // Without a date, the fixed lead is returned, with no time phrase.
        if (takenAt is not { } when)
        {
            return ExamineBeforeInstallLead;
        }

        // Converts to the given zone, or to the local zone when none is given. The text shows day,
        // abbreviated month and four-digit year, then the 24-hour time, with month names taken
        // from the current culture.
        var local = TimeZoneInfo.ConvertTime(when, zone ?? TimeZoneInfo.Local);
        var text = local.ToString("d MMM yyyy 'at' HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        return $"This photo check is from before the photograph tools were installed. Taken {text}.";
    }

    /// <summary>
    /// Names the missing photograph tools as the gap and runs the scoped repair for them.
    /// </summary>
    private Task ExamineToolsAsync(CancellationToken cancellationToken)
    {
        // Returns a completed task without acting when no install is offered, even if Execute is
        // called directly.
        if (!OffersExamineInstall) {
            return Task.CompletedTask;
        }

        // Records the gap and its origin and clears the repair-return state before announcing. The
        // scoped repair then runs with this gap in place.
        _namedToolsGap = DradeDor.Sections.Settings.NamedToolsGap.PhotographToolsNotInstalled;
        _namedToolsGapOrigin = NamedToolsGapOrigin.StoppedRun;
        _showsRepairReturn = false;
        AnnounceNamedToolsGap();
        return ScopedRepairAsync(cancellationToken);
    }

    /// <summary>
    /// The command also needs the maintenance gate, so it is disabled while any maintenance act
    /// runs.
    /// </summary>
    private bool CanExamineTools()
        => OffersExamineInstall && !IsMaintenanceRunning && MaintenanceAvailability.IsAvailable;

    /// <summary>
    /// Shortens a recorded finding to its first line, or to the not-installed lead, or returns null
    /// when there is nothing to show.
    /// </summary>
    internal static string? PlainExamineLine(string? raw)
    {
        // Blank or null input gives null, so HasExamineRecord-style callers show nothing.
        if (string.IsNullOrWhiteSpace(raw)) {
            return null;
        }

        // The not-installed finding always gets the fixed lead instead of its own first line.
        if (IsRuntimeNotInstalledExamine(raw)) {
            return ExamineToolsNotInstalledLead;
        }

        // Strips the header first, so the lead is never a header line. A body that trims to
        // nothing yields null.
        var firstLine = FirstExamineLine(StripExamineHeader(raw));
        return firstLine.Length == 0 ? null : firstLine;
    }

    /// <summary>
    /// Whether a raw examine reason is the absent-toolset finding, matched against the body with the
    /// header stripped.
    /// </summary>
    internal static bool IsRuntimeNotInstalledExamine(string? raw)
    {
        // Null or blank text is never the not-installed finding.
        if (string.IsNullOrWhiteSpace(raw)) {
            return false;
        }

        var body = StripExamineHeader(raw);
        // Matches any of three forms. The two literal checks are ordinal and case-sensitive.
        return DatasetPipelineRunners.IsRuntimeNotInstalled(body)
            || body.Contains(ExamineToolsNotInstalledLead, StringComparison.Ordinal)
            || body.Contains("The managed Python runtime is not installed.", StringComparison.Ordinal);
    }

    /// <summary>
    /// The body of a record file with its own header removed.
    /// </summary>
    internal static string StripExamineHeader(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Line endings are normalised first, so the blank-line search below also works on files
        // written with CRLF.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);

        // The header is stripped only when one of its markers appears. For example, "Record:
        // x\nRecorded (UTC): t\n\nTools missing" gives "Tools missing", while text without a
        // marker is returned whole, only trimmed.
        if (normalized.Contains("Recorded (UTC):", StringComparison.Ordinal)
            || normalized.Contains("\nRecord: ", StringComparison.Ordinal)
            || normalized.StartsWith("Record: ", StringComparison.Ordinal)) {
            var split = normalized.IndexOf("\n\n", StringComparison.Ordinal);

            // With a marker but no blank line, there is no body to separate, and the whole text is
            // kept.
            if (split >= 0) {
                return normalized[(split + 2)..].Trim();
            }
        }

        return normalized.Trim();
    }

    private static string FirstExamineLine(string body)
    {
        // Callers pass text whose line endings are already normalised, so splitting on '\n' is
        // enough.
        var line = body.IndexOf('\n');
        return (line < 0 ? body : body[..line]).Trim();
    }

    internal static string? ReadLatestExamineReason(string? folder)
        => ReadLatestExamine(folder)?.Reason;

    /// <summary>
    /// The most recent examine finding and when it was recorded, choosing the newest file by ordinal name.
    /// </summary>
    internal static LatestExamine? ReadLatestExamine(string? folder)
    {
        // A missing or blank folder gives null rather than throwing.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) {
            return null;
        }

        string? newest = null;

        // The highest full path by ordinal comparison wins. File timestamps are never consulted,
        // so "newest" holds only as far as the names sort that way.
        foreach (var candidate in Directory.EnumerateFiles(folder, "examine-*.log")) {
            if (newest is null || string.CompareOrdinal(candidate, newest) > 0) {
                newest = candidate;
            }
        }

        if (newest is null) {
            return null;
        }

        try {
            // Only IO and access errors are turned into null. Any other exception reaches the
            // caller.
            var text = File.ReadAllText(newest).Replace("\r\n", "\n", StringComparison.Ordinal);
            var takenAt = ReadExamineRecordedAt(text);

            // The finding is the body below the header, or the whole text when there is no header.
            var body = StripExamineHeader(text);
            return body.Length == 0 ? null : new LatestExamine(body, takenAt);
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// The moment an examine was recorded, read back out of the header the reporter writes, or null
    /// when the file is malformed or predates the header.
    /// </summary>
    internal static DateTimeOffset? ReadExamineRecordedAt(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The first header line that both starts with the prefix and parses wins. A matching line
        // that fails to parse is skipped, and scanning continues.
        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')) {
            if (line.StartsWith("Recorded (UTC):", StringComparison.Ordinal)
                && DateTimeOffset.TryParse(
                    line["Recorded (UTC):".Length..].Trim(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var parsed)) {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// The model downloads this window shows in its own section, or null on a build that never
    /// connected them.
    /// </summary>
    public DownloadManagerStep? ModelDownloads {
        // Returns the injected step itself, so the view binds to its live state.
        get { return _modelDownloads; }
    }

    /// <summary>Whether the downloads card has anything to bind, which on a build without the step is nothing.</summary>
    public bool ShowsModelDownloads {
        // False exactly when no download step was injected.
        get { return _modelDownloads != null; }
    }

    /// <summary>
    /// The fetch plan the preview computes, read afresh on every access.
    /// </summary>
    public ModelFetchPlan? ModelDownloadPlan {
        // No caching: every read calls Preview again, so bindings always see the plan as it stands
        // now.
        get { return _fetchPreview?.Preview(); }
    }

    /// <summary>
    /// What the empty state says will come down, in the download manager's own spoken words.
    /// </summary>
    public string ModelDownloadSpokenSize {
        // Whether the ".runtime-ready" marker exists changes what the spoken size covers. Without
        // a download step, the text is empty.
        get { return _modelDownloads?.Brings.SpokenInstall(FirstRunMarkers.Exists(_paths, ".runtime-ready")) ?? string.Empty; }
    }

    /// <summary>Whether anything on the card waits on the owner, which draws the eye to the card.</summary>
    public bool ModelDownloadsNeedAttention {
        // Without a download step, there is never anything waiting on the owner.
        get { return _modelDownloads?.HasOwnerActionableDownloads ?? false; }
    }

    /// <summary>
    /// Reads the download record in, so the card shows a real state before the window is raised.
    /// </summary>
    public Task EnsureModelDownloadsLoadedAsync()
    {
        // Without a download step, there is nothing to read, and a completed task is returned.
        return _modelDownloads != null ? RefreshModelDownloadsAsync() : Task.CompletedTask;
    }
}
