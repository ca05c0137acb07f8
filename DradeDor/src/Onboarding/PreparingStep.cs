/*
 * The setup screen of the first run: one onboarding step that prepares the machine through the four
 * steps under it, in stages the startup log records: Certifying (the machine check), ChoosingTheStore
 * (the data root), InstallingTheTools and Unpacking (the runtime install, with the model transfers
 * started alongside), StagingTheModels (the transfers the work waits on), then Ready, which writes
 * the setup/.preparing-ready marker. InstallProgress reads this step for the screen's headline,
 * strip and footer; its footer choice and action are this screen's chrome. Forward stays blocked
 * until the machine is prepared; Pause/Resume all is InstallProgress's footer action. A stop offers
 * Try again, which runs the stages again from the one that stopped, and at the data root a choice of
 * another folder.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Infrastructure.Journal;
using DradeDor.Diagnostics;
using DradeDor.FirstRun;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Onboarding;

/// <summary>Prepares the machine: checks it, settles the store, installs the tools, brings the models home.</summary>
public sealed partial class PreparingStep : ObservableObject, IOnboardingStep, IWizardNavigationSignal, IWizardStepChrome
{
    /// <summary>What Forward says before anything has begun.</summary>
    internal const string NotBegunNotice = "Setting up has not started yet.";

    private readonly IAppDataPaths _paths;
    private readonly IStartupLog? _log;
    private readonly TimeProvider _clock;
    private bool _disposed;

    public PreparingStep(
        HardwareCertificationStep hardware,
        DataRootStep dataRoot,
        RuntimeInstallStep runtime,
        DownloadManagerStep downloads,
        IAppDataPaths paths,
        IUiDispatcher dispatcher,
        TimeProvider clock,
        IStartupLog? log = null,
        DeclaredCountryChoice? country = null)
    {
        Hardware = hardware ?? throw new ArgumentNullException(nameof(hardware));
        DataRoot = dataRoot ?? throw new ArgumentNullException(nameof(dataRoot));
        Runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        Downloads = downloads ?? throw new ArgumentNullException(nameof(downloads));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        ArgumentNullException.ThrowIfNull(dispatcher);
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _log = log;
        Country = country;

        Runtime.PropertyChanged += OnPartChanged;
        Downloads.PropertyChanged += OnPartChanged;
        Runtime.NavigationChanged += OnPartNavigationChanged;
        Downloads.NavigationChanged += OnPartNavigationChanged;

        Progress = new InstallProgress(this, dispatcher, clock);
        Progress.PropertyChanged += OnProgressChanged;
    }

    public event EventHandler? NavigationChanged;

    public OnboardingStepSlot Slot => OnboardingStepSlot.Preparing;

    public string Id => "Preparing";

    public string Title => "Setting up";

    public HardwareCertificationStep Hardware { get; }

    public DataRootStep DataRoot { get; }

    public RuntimeInstallStep Runtime { get; }

    public DownloadManagerStep Downloads { get; }

    /// <summary>
    /// The country the output mark is decided by, asked on this screen: the mark's model files come
    /// here only where the confirmed country marks pictures. Null where no choice is registered.
    /// </summary>
    public DeclaredCountryChoice? Country { get; }

    /// <summary>The screen's headline, strip and footer.</summary>
    public InstallProgress Progress { get; }

    /// <summary>The stage setup is in.</summary>
    [ObservableProperty]
    public partial PreparingStage Stage { get; private set; }

    /// <summary>True once setup has started on this run.</summary>
    [ObservableProperty]
    public partial bool SetupBegun { get; private set; }

    /// <summary>True once the tools are in and every model the work waits on is here.</summary>
    [ObservableProperty]
    public partial bool IsPrepared { get; private set; }

    /// <summary>True when a stage stopped and needs the person.</summary>
    [ObservableProperty]
    public partial bool HasFailure { get; private set; }

    /// <summary>True when the stop is for lack of room on the drive.</summary>
    [ObservableProperty]
    public partial bool IsStoppedForDisk { get; private set; }

    /// <summary>What stopped setup, in its own words; null while nothing has.</summary>
    [ObservableProperty]
    public partial string? Failure { get; private set; }

    /// <summary>True when the data root stopped setup, so another folder can be chosen.</summary>
    public bool OffersAnotherFolder => HasFailure && Stage == PreparingStage.ChoosingTheStore;

    /// <summary>Whether the tools were already installed when setup began.</summary>
    public bool ToolsAreIn { get; private set; }

    /// <summary>The setup run started by Enter; null before it.</summary>
    internal Task? RunTask { get; private set; }

    // ---- Chrome: the footer is InstallProgress's -----------------------------------------------

    public bool OffersBack => !SetupBegun || HasFailure;

    public string? ForwardNote => Progress.ForwardNote;

    public bool ForwardIsAccent => Progress.ForwardIsAccent;

    public object Screen => this;

    public WizardFooterChoice? FooterChoice => Progress.Connection;

    public WizardFooterAction? FooterAction => Progress.Transfers;

    // ---- The wizard's contract -----------------------------------------------------------------

    public void Initialize()
    {
        Hardware.Initialize();
        DataRoot.Initialize();
        Runtime.Initialize();
        Downloads.Initialize();
    }

    /// <summary>Coming forward starts setup once; a stopped setup starts again on the next forward entry.</summary>
    public void Enter(WizardDirection direction)
    {
        if (direction != WizardDirection.Forward || (SetupBegun && !HasFailure))
        {
            return;
        }

        RunTask = RunAsync();
    }

    public WizardValidation Validate() => IsPrepared
        ? WizardValidation.Valid
        : WizardValidation.Blocked(Failure ?? Progress.ForwardNote ?? NotBegunNotice);

    /// <summary>Back is the person's; forward leaves only a prepared machine, and leaving says so to the download step.</summary>
    public LeaveVerdict Leave(WizardDirection direction)
    {
        if (direction == WizardDirection.Back)
        {
            return LeaveVerdict.Allow;
        }

        if (!IsPrepared)
        {
            return LeaveVerdict.Veto(Failure ?? Progress.ForwardNote ?? NotBegunNotice);
        }

        return Downloads.Leave(WizardDirection.Forward);
    }

    /// <summary>A machine already prepared (its marker stands) is not asked again.</summary>
    public bool ShouldSkip() => FirstRunMarkers.Exists(_paths, FirstRunMarkers.PreparingReady);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Runtime.PropertyChanged -= OnPartChanged;
        Downloads.PropertyChanged -= OnPartChanged;
        Runtime.NavigationChanged -= OnPartNavigationChanged;
        Downloads.NavigationChanged -= OnPartNavigationChanged;
        Progress.PropertyChanged -= OnProgressChanged;
        Progress.Dispose();
    }

    /// <summary>Try again: runs the stages again from the one that stopped (the tools from their start).</summary>
    [RelayCommand]
    private void Retry()
    {
        if (HasFailure)
        {
            RunTask = RunAsync(Stage == PreparingStage.Unpacking ? PreparingStage.InstallingTheTools : Stage);
        }
    }

    /// <summary>Change location: a folder the data root takes runs the stages again from the store.</summary>
    [RelayCommand]
    private async Task ChooseAnotherFolder()
    {
        await DataRoot.ChooseCommand.ExecuteAsync(null).ConfigureAwait(true);
        if (DataRoot.HasSelection)
        {
            Retry();
        }
        else
        {
            Failure = DataRoot.UnsettledReason;
            Raise();
        }
    }

    // ---- The stages -----------------------------------------------------------------------------

    private async Task RunAsync(PreparingStage from = PreparingStage.Certifying)
    {
        Stage = from;
        HasFailure = false;
        IsStoppedForDisk = false;
        Failure = null;
        ToolsAreIn = FirstRunMarkers.Exists(_paths, ".runtime-ready");
        SetupBegun = true;
        Progress.Begin();
        Raise();

        if ((from <= PreparingStage.Certifying && !await StageAsync(PreparingStage.Certifying, CertifyAsync))
            || (from <= PreparingStage.ChoosingTheStore && !await StageAsync(PreparingStage.ChoosingTheStore, ChooseTheStoreAsync))
            || (from <= PreparingStage.InstallingTheTools && !await StageAsync(PreparingStage.InstallingTheTools, InstallTheToolsAsync))
            || !await StageAsync(PreparingStage.StagingTheModels, StageTheModelsAsync))
        {
            Raise();
            return;
        }

        Stage = PreparingStage.Ready;
        _log?.RecordStageStarted(PreparingStage.Ready);
        FirstRunMarkers.Write(_paths, FirstRunMarkers.PreparingReady);
        IsPrepared = true;
        Raise();
    }

    /// <summary>Runs one stage, recording its start, its end and how long it took.</summary>
    private async Task<bool> StageAsync(PreparingStage stage, Func<Task<bool>> run)
    {
        // Unpacking is a stage of the tools' own; the run moves past it from InstallingTheTools.
        if (stage > Stage || stage == PreparingStage.Certifying)
        {
            Stage = stage;
        }

        _log?.RecordStageStarted(stage);
        var began = _clock.GetTimestamp();
        try
        {
            var done = await run().ConfigureAwait(true);
            _log?.RecordStageEnded(stage, done ? SetupStageOutcome.Done : SetupStageOutcome.Stopped, _clock.GetElapsedTime(began));
            return done;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.RecordStageEnded(stage, SetupStageOutcome.Threw, _clock.GetElapsedTime(began));
            Stop(ex.Message, forDisk: false);
            return false;
        }
    }

    /// <summary>The machine check: its report informs, it never stops setup.</summary>
    private async Task<bool> CertifyAsync()
    {
        Hardware.Enter(WizardDirection.Forward);
        if (Hardware.CertifyTask is { } certifying)
        {
            await certifying.ConfigureAwait(true);
        }

        // The machine's verdict answers where training runs, unless it leaves the question open.
        Downloads.ApplyHardwareVerdict(Hardware.Overall);
        return true;
    }

    /// <summary>The store: the default (or chosen) root is committed, or setup stops with the step's reason.</summary>
    private Task<bool> ChooseTheStoreAsync()
    {
        DataRoot.Enter(WizardDirection.Forward);
        var validation = DataRoot.CommitChosenRoot();
        if (!validation.CanAdvance)
        {
            Stop(validation.Reason, forDisk: !DataRoot.HasEnoughSpace);
            return Task.FromResult(false);
        }

        var verdict = DataRoot.Leave(WizardDirection.Forward);
        if (!verdict.IsAllowed)
        {
            Stop(verdict.Reason, forDisk: !DataRoot.HasEnoughSpace);
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    /// <summary>The tools, with the model transfers started alongside them.</summary>
    private async Task<bool> InstallTheToolsAsync()
    {
        Downloads.Enter(WizardDirection.Forward);
        var outcome = await Runtime.EnsureInstalledAsync().ConfigureAwait(true);
        if (!outcome.Succeeded)
        {
            Stop(outcome.Error, forDisk: false);
            return false;
        }

        return true;
    }

    /// <summary>The models the work waits on; the rest may go on after Ready.</summary>
    private async Task<bool> StageTheModelsAsync()
    {
        if (Downloads.RunTask is { } reattaching)
        {
            await reattaching.ConfigureAwait(true);
        }

        if (Downloads.Validate().CanAdvance)
        {
            return true;
        }

        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged(object? sender, EventArgs e)
        {
            if (Downloads.Validate().CanAdvance)
            {
                ready.TrySetResult(true);
            }
        }

        Downloads.NavigationChanged += OnChanged;
        Downloads.PropertyChanged += OnChanged;
        try
        {
            OnChanged(this, EventArgs.Empty);
            return await ready.Task.ConfigureAwait(true);
        }
        finally
        {
            Downloads.NavigationChanged -= OnChanged;
            Downloads.PropertyChanged -= OnChanged;
        }
    }

    private void Stop(string? reason, bool forDisk)
    {
        Failure = reason;
        IsStoppedForDisk = forDisk;
        HasFailure = true;
    }

    // ---- Following the parts -------------------------------------------------------------------

    private void OnPartChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The tools move from fetching to unpacking on their own; the stage follows.
        if (ReferenceEquals(sender, Runtime) && Stage == PreparingStage.InstallingTheTools && Runtime.IsUnpacking)
        {
            Stage = PreparingStage.Unpacking;
        }
    }

    private void OnPartNavigationChanged(object? sender, EventArgs e) => Raise();

    private void OnProgressChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(InstallProgress.ForwardNote):
                OnPropertyChanged(nameof(ForwardNote));
                Raise();
                break;
            case nameof(InstallProgress.ForwardIsAccent):
                OnPropertyChanged(nameof(ForwardIsAccent));
                break;
        }
    }

    private void Raise()
    {
        OnPropertyChanged(nameof(OffersBack));
        OnPropertyChanged(nameof(OffersAnotherFolder));
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }
}
