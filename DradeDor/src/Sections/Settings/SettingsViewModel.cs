/*
 * Backs the Settings page of a desktop app, holding its fixed sentences, the Cloud GPU entry row,
 * the Hostinger sign-in block and a factory for stand-alone region screens. Connect and disconnect
 * run as async commands. Each one raises a busy flag before its first await, and that flag's
 * setter refreshes both Can properties and all three Hostinger commands. A finally block then
 * clears the flag and calls AnnounceHostingerChanged, so the block always ends in step with the
 * token store. Changes on the linked Cloud GPU view model can arrive on any thread; they are
 * posted to the UI dispatcher before they fan out as property notifications here.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Notifications;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.CloudRegion;
using DradeDor.Sections.CloudRegion.Views;
using DradeDor.Sections.Consent;
using DradeDor.Update;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.OutputMark;
using Calletec.Runtime.Resolution;
using DradeDor.Wizard;

namespace DradeDor.Sections.Settings;

/// <summary>
/// What the Settings page keeps ready: where the journal lives, the drive it lives on, and what
/// this install has on disk.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>Sentence shown when the journal file exists but cannot be read. One source for the VM and tests.</summary>
    public const string JournalLibraryUnavailableSentence =
        "Calletec could not open its job history on this computer.";

    /// <summary>Closed photograph report, not a missing app install.</summary>
    public const string LastExamineTitle = "Last photo check";

    /// <summary>Calm lead when the review host is missing, and the name of the fix.</summary>
    public const string ExamineToolsNotInstalledLead = "The photograph tools are not installed yet.";
    public const string ExamineToolsLabel = "Install";

    /// <summary>Lead when a current report has no Examine section to recommend under.</summary>
    public const string ExamineBeforeInstallLead = "This photo check is from before the photograph tools were installed.";

    /// <summary>
    /// Built elsewhere in the class. AttachCloudGpu, OnCloudGpuPropertyChanged and
    /// OnMachineSetupAffectsCloudGpu re-raise its can-execute, so a bound button re-checks itself
    /// when the surface arrives or the cloud state moves.
    /// </summary>
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand _openCloudGpuCommand;
    /// <summary>
    /// Null until AttachCloudGpu runs. While it is null, OpenCloudGpu does nothing.
    /// </summary>
    private ICloudGpuSurface? _cloudGpuSurface;
    /// <summary>
    /// If this flow or the token store below is null, ShowsHostingerOAuth is false. That makes
    /// CanConnectHostinger and CanDisconnectHostinger false too, so the whole block stays hidden
    /// and inert.
    /// </summary>
    private readonly IHostingerOAuthFlow? _hostingerOAuth;
    private readonly IHostingerOAuthTokenStore? _hostingerTokens;
    /// <summary>
    /// When this is null, CanSelectHostinger is false. The block then shows only while an account
    /// is already connected.
    /// </summary>
    private readonly ICloudGpuProviderChoiceStore? _providerChoice;
    /// <summary>
    /// Starts empty. During a call it holds an interim progress line, then whatever text the
    /// connect or disconnect call returned, or an error sentence.
    /// </summary>
    private string _hostingerOutcome = string.Empty;
    /// <summary>
    /// This flag and the next one each block both connect and disconnect, so only one Hostinger
    /// operation can be in flight at a time.
    /// </summary>
    private bool _isConnectingHostinger;
    private bool _isDisconnectingHostinger;
    private readonly IAppDataPaths _paths;
    private readonly IDataRootStore _dataRoot;
    private readonly IFreeSpaceProbe _freeSpace;
    private readonly IDirectorySizeProbe _sizeProbe;
    private readonly ISettingsMaintenance _maintenance;
    private readonly IUiDispatcher _dispatcher;
    private readonly ActivityAreaViewModel _activity;
    private readonly IRunState _runState;
    private readonly ITechnicalRecord _technicalRecord;
    private readonly IDiskReclaim _reclaim;
    private readonly ISupersededModels _superseded;
    private readonly IModelFetchPreview _fetchPreview;
    private readonly IEntitlementWatch _entitlements;
    private readonly IModelsLocation _modelsLocation;
    private readonly IDataRootLocation _dataRootLocation;
    private readonly IDataRootMoveConfirmation _dataRootMoveConfirmation;
    private readonly IWizardProjectDraft _draft;
    private readonly TimeProvider _timeProvider;
    private readonly IWorkInProgress _work;
    private readonly INoticeBox _notice;
    private readonly IOutputMarkProfile _outputMark;

    private bool _showExamineDetails;
    private DateTimeOffset? _examineClosedByInstallAt;
    private readonly AsyncRelayCommand _examineToolsCommand;
    private readonly DownloadManagerStep? _modelDownloads;
    private AsyncRelayCommand? _retryModelDownloadsCommand;
    private FeatureDownloads _features;
    private bool _ownsFeatures;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _openStorageCommand;
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand _openMachineCommand;
    private IMachineSurface? _machine;
    private readonly IComputeIntentStore _computeIntent;
    private readonly HardwareCertificationStep _hardware;
    private MachineSetupChoiceKind? _heldForSignIn;
    internal const string DownloadsNotUpdatedSentence = "Your answer was saved, and the model downloads were not changed to match it. Choose it again to try once more.";
    private bool _machineSetupApplyFailed;
    internal const string MachineSetupNotChosenNote = "Not chosen yet. Choose This computer to bring the base models here, or Calletec Cloud to keep them off this computer.";
    internal const string MachineSetupNotChosenCloudOnNote = "Not chosen yet. Calletec Cloud is on, so the work can run there. Choose Calletec Cloud to keep the base models off this computer.";
    internal const string HeldForSignInNote = "Sign in to Calletec Cloud to save this choice. Until then nothing changes.";
    private readonly AsyncRelayCommand _repairCommand;
    private readonly AsyncRelayCommand _askToRepairCommand;
    private readonly AsyncRelayCommand _scopedRepairCommand;
    private readonly AsyncRelayCommand _fetchOptionalModelsCommand;
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand _repairReturnCommand;
    private readonly AsyncRelayCommand[] _allCommands;
    private readonly AsyncRelayCommand[] _runGatedCommands;
    private IPhotographToolsInstall? _photographToolsWatch;
    private string? _failureNotice;
    private int _maintenanceHeld;
    public const string RepairLabel = "Repair Calletec";
    public const string RepairReturnBody = "Ready. You can continue where you left off.";
    public const string UnseenModelReturnBody = "The render model is complete on this machine. The render tools read it when they next start: about a minute after nothing is running, or as soon as you quit and reopen Calletec. Then try the scene again.";
    public const string RepairNote = "If training or rendering stopped working. Puts back the tools and models; takes several minutes.";
    public const string RepairingCalletec = "Repairing Calletec. This checks the tools, reinstalls them, and checks the models on disk.";
    public const string RepairAskHeading = "Repair Calletec?";
    public const string RepairAskBody = "Calletec checks its tools and reinstalls them, then checks the models on disk and fetches any that are missing or damaged. It takes several minutes, longer if a model has to be fetched. Your likenesses, photographs and settings stay.";
    public const string RepairAnswer = "Repair";
    public const string RepairWayOut = "Keep as it is";
    public const string FetchingModels = "Fetching the optional models.";
    public const string FixingNamedGap = "Fixing what stopped the run.";
    public const string StopRepairLabel = "Stop";
    public const string RepairingTitle = "Repairing Calletec";
    public const string InstallingPhotographToolsTitle = "Installing the photograph tools";
    public const string InstallingTrainingToolsTitle = "Installing the training tools";
    public const string StopRepairNote = "Stopping part way leaves the tools to be repaired again.";
    public const string RepairStoppedLine = "Repair was stopped before it finished. Repair again to put the tools back.";
    public const string StopRepairAskHeading = "Stop the repair?";
    public const string StopRepairAskBody = "The repair stops part way, and the tools are left to be repaired again. Your likenesses, photographs and settings stay.";
    public const string StopRepairAnswer = "Stop the repair";
    public const string KeepRepairingAnswer = "Keep repairing";
    public const string RepairWorkName = "The repair";
    public const string SettingsChangeWorkName = "A change in Settings";
    private const string SettingsPlace = "settings";
    private bool _repairRunning;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _stopRepairCommand;
    private RepairEntry _repairEntry;
    private bool _scopedRepairRunning;
    private string? _runningRepairTitle;
    private NamedToolsGap? _repairedGap;
    private NamedToolsGap? _namedToolsGap;
    private NamedToolsGapOrigin? _namedToolsGapOrigin;
    private IRepairReturnSurface? _repairReturn;
    private bool _showsRepairReturn;
    internal const string MaintenanceDuringRunCopy = "Training is running. Calletec can be repaired once it finishes.";
    public const string RunGateNoticeCopy = "Training is running. Changes here wait until it finishes.";
    public const int MaintenanceLineLimit = 40;
    public const int TechnicalLineLimit = 200;
    internal const string MaintenanceDuringPhotographToolsCopy = "The photograph tools are installing. Calletec can be repaired once they finish.";
    public const string RepairReturnUnavailable = "There is no run to go back to.";
    private readonly IAppRelaunch _relaunch;
    private readonly ISettingsStore _settingsStore;
    private bool _crashReportsConsent;
    public const string CrashReportsLabel = "Crash reports";
    /// <summary>
    /// Also used by RegionScreen as the default country for the "not-offered" screen.
    /// </summary>
    public const string CrashReportsRegion = "United States";
    public const string CrashReportsNote = "If Calletec fails, the stack and framework frames may leave this machine for Sentry, hosted in the United States. Photos, prompts, likeness files, and your name stay here. Off until you choose.";
    public const string CrashReportsNotSavedNote = "That choice was not saved.";
    internal const string ChangeNotSavedSentence = "This change was not saved.";
    public const string ModelDownloadsUnreadCopy = "Calletec could not read which models are on this computer.";
    public const string ModelDownloadsCheckingCopy = "Checking which models are on this computer.";
    public const string ModelDownloadsUnchosenCopy = "No models download until you choose where training runs.";
    public const string ModelDownloadsRetryLabel = "Try again";
    private readonly AsyncRelayCommand _fetchModelsCommand;
    private readonly AsyncRelayCommand _removePreviousCommand;
    private readonly AsyncRelayCommand _restorePreviousCommand;
    private long? _previousModelsBytes;
    private string? _modelsOutcome;
    private ModelImprovements _improvements;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _pauseImprovementsCommand;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _resumeImprovementsCommand;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _downloadImprovementNowCommand;
    private AsyncRelayCommand? _updateCalletecCommand;
    private EmailNotifications _email;
    private string? _countryCode;
    private CommunityToolkit.Mvvm.Input.RelayCommand? _changeCountryCommand;
    private readonly AsyncRelayCommand _removeModelsCommand;
    private readonly AsyncRelayCommand _removeRuntimeCommand;
    private readonly AsyncRelayCommand _confirmPromptCommand;
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand _cancelPromptCommand;
    private ReclaimPlan _pendingPlan;
    private SettingsPrompt _openPrompt;
    private string? _promptText;
    private string? _removalOutcome;
    private readonly AsyncRelayCommand _resetMachineSetupCommand;
    private readonly AsyncRelayCommand _chooseModelsFolderCommand;
    private readonly AsyncRelayCommand _chooseDataRootCommand;
    private readonly CommunityToolkit.Mvvm.Input.RelayCommand _useDataRootForModelsCommand;
    private readonly AsyncRelayCommand _refreshStorageCommand;
    private string? _modelsFolderRefusal;
    private string? _dataRootRefusal;
    private StorageSummary _storage;
    private long _figuresStarted;
    private long _figuresPublished;
    private Task? _storageLoad;
    public const string ReadingStorage = "Measuring storage.";
    private string? _dataFolderNotPrivateAtLastSummary;
    private string? _dataFolderNotPrivateHandedOut;
    public const string MoveDataRootAskHeading = "Move where work is kept?";
    public const string MoveDataRootAnswer = "Use the new folder";
    public const string KeepDataRootAnswer = "Keep the current folder";
    public const string GpuToolsUpdateNote = "An update to the GPU tools is ready. Repair installs it; takes several minutes.";
    public const string PhotographToolsUpdateNote = "An update to the photograph tools is ready. Repair installs it; takes several minutes.";
    private int _toolsCheckArmed;
    private int _toolsCheckGeneration;
    private Action? _cancelToolsCheck;
    public const string InstallTrainingToolsHeading = "Install the training tools?";
    public const string InstallTrainingToolsAnswer = "Install";
    public const string NotNowAnswer = "Not now";
    public const string InstallingTrainingTools = "Installing the training tools.";
    public const string TurnOnCalletecCloudHeading = "Turn on Calletec Cloud?";
    public const string TurnOnCalletecCloudBody = "Calletec Cloud is off. Turn it on so the work can run there. Turning it on spends nothing. Each training asks before it spends credits.";
    public const string TurnOnCalletecCloudAnswer = "Turn on";
    private readonly Func<IRuntimeResolver> _runtimeResolver;

    /// <summary>Opens the attached full-size Cloud GPU surface.</summary>
    public IRelayCommand OpenCloudGpuCommand => _openCloudGpuCommand;

    /// <summary>
    /// After choosing cloud work in Machine &amp; usage, people need a visible door to Cloud GPU from Settings.
    /// Visible when Calletec Cloud is offered to this session.
    /// </summary>
    public bool ShowsCalletecCloudSettingsRow
    {
        get
        {
            // CloudGpu is read once into a local and all three checks run against it. No linked
            // view model gives false. OnCloudGpuPropertyChanged raises this property when the
            // branding or offering changes.
            var vm = CloudGpu;
            return vm is not null
                && vm.UsesCalletecCloudBranding
                && vm.OffersCalletecCloud;
        }
    }

    /// <summary>
    /// The linked Cloud GPU view model; null when none was given.
    /// </summary>
    public CloudGpuViewModel? CloudGpu { get; }

    /// <summary>
    /// Empty without a linked Cloud GPU view model.
    /// Must not imply Calletec Cloud when the view model says RunPod.
    /// </summary>
    public string CloudGpuSubtitle
    {
        get
        {
            // Branding is checked before IsConfigured, so a branded view model never gets the
            // rented-GPU wording. There are five outcomes: empty with no view model, two branded
            // texts split by IsCalletecCloudConfigured, and two unbranded texts split by
            // IsConfigured.
            var vm = CloudGpu;
            if (vm is null) return string.Empty;
            if (vm.UsesCalletecCloudBranding)
            {
                return vm.IsCalletecCloudConfigured
                    ? "Opens Calletec Cloud to turn it off, pick a cloud tier, or change where jobs run."
                    : "Opens Calletec Cloud to turn on rented training and Scenes when you want them.";
            }

            // Unbranded and already set up: the row points at the finished setup, and the
            // local-or-rented choice is made per job.
            if (vm.IsConfigured)
            {
                return "Opens the Cloud GPU screen. RunPod setup is complete there; choose local or rented when you start training or rendering.";
            }

            // Unbranded and not set up yet. The sentence makes clear that the GPU is rented, not
            // local hardware.
            return "Opens the Cloud GPU screen to rent a GPU in a cloud account you own. This is not a card in this machine.";
        }
    }

    /// <summary>
    /// Both Hostinger services must be present, plus either the provider choice (which offers
    /// Hostinger once connected, so connecting is asked here) or a connected account. A connected
    /// account therefore stays visible, and can be disconnected, even without the provider choice.
    /// </summary>
    public bool ShowsHostingerOAuth => _hostingerOAuth is not null
                                       && _hostingerTokens is not null
                                       && (_providerChoice is not null || IsHostingerConnected);

    /// <summary>
    /// No token store reads as not connected.
    /// </summary>
    public bool IsHostingerConnected => _hostingerTokens?.IsConnected ?? false;

    /// <summary>
    /// Asks the provider choice store about the "hostinger" key. No store means it cannot be
    /// selected.
    /// </summary>
    public bool CanSelectHostinger => _providerChoice?.CanSelect("hostinger") ?? false;

    /// <summary>
    /// Queries the token store's presence on every read rather than caching it. Without a store the
    /// fingerprint is empty.
    /// </summary>
    public string HostingerFingerprint => _hostingerTokens?.Presence().Fingerprint ?? string.Empty;

    public string HostingerSubtitle
    {
        get {
            // Not connected always wins, so the fingerprint is only shown for a live connection.
            if (!IsHostingerConnected)
                return "Not connected. Hostinger will not appear as a rented-run choice until you connect.";
            // Invariant culture keeps the connected line the same whatever the user's regional
            // settings are.
            return string.Format(CultureInfo.InvariantCulture, HostingerConnectedFormat, HostingerFingerprint);
        }
    }

    public string HostingerOutcome
    {
        get => _hostingerOutcome;
        // Private, so only the connect and disconnect paths change it. SetProperty raises a change
        // only when the text differs.
        private set => SetProperty(ref _hostingerOutcome, value);
    }

    public bool IsConnectingHostinger
    {
        get => _isConnectingHostinger;
        private set
        {
            // Only a real change fans out. Both Can properties and all three commands are
            // refreshed so bound buttons re-query whether they may run.
            if (SetProperty(ref _isConnectingHostinger, value))
            {
                OnPropertyChanged(nameof(CanConnectHostinger));
                OnPropertyChanged(nameof(CanDisconnectHostinger));
                ConnectHostingerCommand.NotifyCanExecuteChanged();
                DisconnectHostingerCommand.NotifyCanExecuteChanged();
                AskToDisconnectHostingerCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsDisconnectingHostinger
    {
        get => _isDisconnectingHostinger;
        private set
        {
            // Mirrors the connect flag's setter, so either operation blocks the other in the same
            // way.
            if (SetProperty(ref _isDisconnectingHostinger, value))
            {
                OnPropertyChanged(nameof(CanConnectHostinger));
                OnPropertyChanged(nameof(CanDisconnectHostinger));
                ConnectHostingerCommand.NotifyCanExecuteChanged();
                DisconnectHostingerCommand.NotifyCanExecuteChanged();
                AskToDisconnectHostingerCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Example: shown, not connected and idle gives true. Once ConnectHostingerAsync sets
    /// IsConnectingHostinger, it turns false until the finally block clears it.
    /// </summary>
    public bool CanConnectHostinger => ShowsHostingerOAuth && !IsHostingerConnected
        && !IsConnectingHostinger && !IsDisconnectingHostinger;

    /// <summary>
    /// Besides the connected and idle checks, this also needs HostingerDisconnectAvailability, so a
    /// running training keeps Disconnect off.
    /// </summary>
    public bool CanDisconnectHostinger => ShowsHostingerOAuth && IsHostingerConnected
        && !IsConnectingHostinger && !IsDisconnectingHostinger
        && HostingerDisconnectAvailability.IsAvailable;

    /// <summary>
    /// DuringRun turns this sentence into an Availability. Its IsAvailable is checked in
    /// CanDisconnectHostinger and again inside DisconnectHostingerAsync.
    /// </summary>
    public Availability HostingerDisconnectAvailability =>
        DuringRun("Training is running. Hostinger can be disconnected once it finishes.");

    /// <summary>
    /// These three commands are constructed elsewhere in the class. The busy-flag setters and
    /// AnnounceHostingerChanged re-raise their can-execute.
    /// </summary>
    public AsyncRelayCommand ConnectHostingerCommand { get; }
    public AsyncRelayCommand DisconnectHostingerCommand { get; }
    public RelayCommand AskToDisconnectHostingerCommand { get; }

    /// <summary>Wires the Cloud GPU surface that <see cref="OpenCloudGpuCommand"/> shows.</summary>
    public void AttachCloudGpu(ICloudGpuSurface surface)
    {
        // A null surface throws before anything is stored, so the field only ever moves from null
        // to a real surface.
        ArgumentNullException.ThrowIfNull(surface);
        _cloudGpuSurface = surface;
        // Lets a button bound to OpenCloudGpuCommand re-check itself now that a surface exists.
        _openCloudGpuCommand.NotifyCanExecuteChanged();
    }

    private async Task ConnectHostingerAsync()
    {
        // Without a flow this returns with no flag change and no message.
        if (_hostingerOAuth is null) return;

        // Set before the first await so a second click is refused while sign-in is pending.
        IsConnectingHostinger = true;
        // Shown while the sign-in runs outside the app and this call awaits it.
        HostingerOutcome = "Opening Hostinger sign-in…";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters below
            // run on the UI thread. CancellationToken.None means nothing here can cut the sign-in
            // short.
            HostingerOutcome = await _hostingerOAuth
                .ConnectAsync(CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            // These two exception types carry a message meant for the person, so it is shown as
            // is. Any other failure gets the generic sentence below.
            HostingerOutcome = ex.Message;
        }
        catch (Exception)
        {
            HostingerOutcome = "Hostinger connect did not finish. Try again from Settings.";
        }
        finally
        {
            // Runs on success and on every failure. The busy flag always clears and the block
            // re-reads the token store state.
            IsConnectingHostinger = false;
            AnnounceHostingerChanged();
        }
    }

    private void AskToDisconnectHostinger()
    {
        // Guard before the modal alert so disabled states cannot open dead confirms.
        if (!CanDisconnectHostinger) return;
        // A two-answer decision. Confirming runs DisconnectHostingerCommand; "Stay connected" does
        // nothing.
        _notice?.Show(Notice.Decision(
            "Disconnect Hostinger?",
            "Calletec removes the Hostinger sign-in from this computer and asks Hostinger to end it. Hostinger is not offered for rented runs again until you connect and sign in.",
            "Disconnect",
            () => DisconnectHostingerCommand.Execute(null),
            "Stay connected"));
    }

    private async Task DisconnectHostingerAsync()
    {
        // Availability is checked again because training may have started between the confirm
        // dialog and this run.
        if (_hostingerOAuth is null || !HostingerDisconnectAvailability.IsAvailable)
        {
            return;
        }

        // Set before the await so neither connect nor a second disconnect can start meanwhile.
        IsDisconnectingHostinger = true;
        HostingerOutcome = "Disconnecting Hostinger…";
        try
        {
            // As with connect, a failure is caught below and shown as an error sentence, and the
            // finally block then clears the flag and announces the change.
            HostingerOutcome = await _hostingerOAuth
                .DisconnectAsync(CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception)
        {
            HostingerOutcome = "Hostinger disconnect did not finish. Try again from Settings.";
        }
        finally
        {
            IsDisconnectingHostinger = false;
            AnnounceHostingerChanged();
        }
    }

    private void OpenCloudGpu()
    {
        // Does nothing when no surface has been attached.
        _cloudGpuSurface?.Show();
    }

    private void OnCloudGpuPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Keep row visibility and navigator sync aligned with the live linked Cloud GPU VM.
        if (!_dispatcher.CheckAccess())
        {
            // A call off the UI thread re-enters itself through the dispatcher with the same
            // sender and arguments, then returns. All the work below therefore runs on the UI
            // thread.
            _dispatcher.Post(() => OnCloudGpuPropertyChanged(sender, e));
            return;
        }

        // Runs for every change notification, whatever the property name, before the filtered
        // fan-out below.
        CloudAnswers.SyncWithSession();
        // Only these five Cloud GPU properties affect the rows, notes, availability and command
        // state of this page.
        if (e.PropertyName is nameof(CloudGpuViewModel.IsConfigured)
            or nameof(CloudGpuViewModel.IsCalletecCloudConfigured)
            or nameof(CloudGpuViewModel.UsesCalletecCloudBranding)
            or nameof(CloudGpuViewModel.OffersCalletecCloud)
            or nameof(CloudGpuViewModel.RentedRouteTrains))
        {
            OnPropertyChanged(nameof(CloudGpuSubtitle));
            OnPropertyChanged(nameof(MachineSetupChoiceNote));
            OnPropertyChanged(nameof(ShowsCalletecCloudSettingsRow));
            OnPropertyChanged(nameof(OffersMachineSetupCloudOnly));
            // Refreshes the machine setup ways together with the cloud-only option raised just
            // above.
            NotifyMachineSetupWaysChanged();
            OnPropertyChanged(nameof(ShowsCalletecCloudUnavailableReason));
            OnPropertyChanged(nameof(CalletecCloudUnavailableReason));
            OnPropertyChanged(nameof(ShowsCalletecCloudSignIn));
            OnPropertyChanged(nameof(CloudAvailability));
            _openCloudGpuCommand.NotifyCanExecuteChanged();
        }
    }

    private void OnMachineSetupAffectsCloudGpu()
    {
        // Passes the setup change to the Cloud GPU view model, if one is linked, then refreshes
        // the two rows that depend on it here.
        CloudGpu?.NotifyTrainingSetupChoiceChanged();
        OnPropertyChanged(nameof(ShowsCalletecCloudSettingsRow));
        OnPropertyChanged(nameof(CloudGpuSubtitle));
        _openCloudGpuCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every property and command the Hostinger block binds to, in one list, so the connect and
    /// disconnect paths cannot drift apart.
    /// </summary>
    private void AnnounceHostingerChanged()
    {
        OnPropertyChanged(nameof(ShowsHostingerOAuth));
        OnPropertyChanged(nameof(IsHostingerConnected));
        OnPropertyChanged(nameof(CanSelectHostinger));
        OnPropertyChanged(nameof(HostingerFingerprint));
        OnPropertyChanged(nameof(HostingerSubtitle));
        OnPropertyChanged(nameof(CanConnectHostinger));
        OnPropertyChanged(nameof(CanDisconnectHostinger));
        OnPropertyChanged(nameof(HostingerDisconnectAvailability));
        ConnectHostingerCommand.NotifyCanExecuteChanged();
        DisconnectHostingerCommand.NotifyCanExecuteChanged();
        AskToDisconnectHostingerCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Owned by this view model; Dispose disposes it.
    /// </summary>
    public WhereJobsRunViewModel WhereJobsRun { get; }

    public ModelsAndConsentsViewModel ModelsAndConsents { get; }

    public void Dispose()
    {
        // Unhooks the progress handler first, so the download step's event no longer holds a
        // reference to this view model.
        if (_modelDownloads is not null)
            _modelDownloads.PropertyChanged -= OnModelDownloadsProgressChanged;
        // The sub view models go next, then the email, improvements and feature links.
        ModelsAndConsents.Dispose();
        WhereJobsRun.Dispose();
        DisconnectEmail();
        DisconnectImprovements();
        DisconnectFeatures();
    }

    /// <summary>The real screen for a region test name. Bridge only; the production shell never asks.</summary>
    public static Control RegionScreen(
        string screen,
        string? country = null,
        CloudHomeRegion homeRegion = CloudHomeRegion.Unknown)
    {
        // Maps a test key to a new view with a fresh view model. Country defaults differ per
        // screen. Example: RegionScreen("busy", "X") ignores the country and uses only homeRegion.
        // RegionScreen("badge") gets "Europe". homeRegion reaches only the first-use and busy
        // screens.
        Control view = screen switch
        {
            "country" => new CloudCountryFieldView
            {
                DataContext = new CloudCountryFieldViewModel(null, null),
            },
            "first-use" => new CloudFirstUseView
            {
                DataContext = new CloudFirstUseViewModel(country ?? "account", null, homeRegion),
            },
            "busy" => new CloudBusyRegionView
            {
                DataContext = new CloudBusyRegionViewModel(homeRegion),
            },
            "badge" => new CloudRegionBadgeView
            {
                DataContext = new CloudRegionBadgeViewModel(country ?? "Europe"),
            },
            "not-offered" => new CloudNotOfferedView
            {
                DataContext = new CloudNotOfferedViewModel(country ?? CrashReportsRegion, false),
            },
            "credit" => new CloudCreditAgreementView
            {
                DataContext = new CloudCreditAgreementViewModel(country ?? "account", null),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(screen), screen, "Not a region screen."),
        };
        // Each call returns a new, unshared view that the caller owns.
        return view;
    }
}
