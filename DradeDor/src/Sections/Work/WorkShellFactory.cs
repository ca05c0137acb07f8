/*
 * Builds the main window's view model and keeps it wired for as long as the factory lives. Create
 * assembles the work tabs, the footer and the part tabs, each holding a builder that makes its
 * screen on first showing and attaches shell surfaces to it, then subscribes to draft, version and
 * run-asked events so the tab gates are re-read. One watched cloud train run is tracked through
 * FollowCloudTrainWatch and TakeUpCloudTrain, which keep a single cloud run view model that the
 * Training tab shows unless a local passage record holds the telling. Guided flows are registered
 * with their tab id so that finishing one advances the shell. Dispose undoes the subscriptions and
 * disposes what the factory owns.
 */
using System.ComponentModel;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Licensing;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Wizard;
using DradeDor.Sections.About;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Home;
using DradeDor.Sections.Library.Voice;
using DradeDor.Sections.Machine;
using DradeDor.Sections.NewLikeness;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Scenes;
using DradeDor.Sections.Settings;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.Work;

/// <summary>
/// Assembles the <see cref="WorkShellViewModel"/> user interface: its tabs,
/// its footer and the tabs of a likeness's parts, each built on its first
/// showing by the factory its screen comes from. Disposed when the user
/// interface falls and its flows are no longer to be heard.
/// </summary>
public sealed class WorkShellFactory : IDisposable, ILikenessGroupActions
{
    /// <summary>
    /// Called once per guided flow with the slots it walks; every flow it returns is kept in _flows
    /// and disposed by this factory.
    /// </summary>
    private readonly Func<IReadOnlyCollection<WizardSlot>, MainWizardFlowViewModel> _flow;
    private readonly Func<ScenesViewModel> _scenes;
    private readonly Func<SettingsViewModel> _settings;
    private readonly Func<CloudGpuViewModel> _cloudGpu;
    private readonly Func<AboutViewModel> _about;
    private readonly Func<MachineViewModel> _machine;
    private readonly Func<ActivationViewModel> _pass;
    private readonly Func<NewLikenessViewModel> _newLikeness;
    private readonly Func<HomeViewModel> _home;
    private readonly IWizardProjectDraft _draft;
    private readonly IChosenVersion? _versions;
    private readonly IPassageRecordStore? _passages;
    private readonly StatusAreaViewModel _status;
    private readonly ActivityAreaViewModel _activity;
    private readonly IRunInFlight _runInFlight;
    private readonly IRunAsked _runAsked;
    private readonly IWorkInProgress? _work;
    private readonly ICalletecCloudJobStarter? _calletecJobStarter;
    private readonly ICalletecCloudJobJournal? _calletecCloudJobs;
    private readonly IPhotographToolsInstall? _photographTools;
    private readonly IMotionSettings? _motion;
    private readonly ISettingsStore? _settingsStore;
    private readonly ILikenessRegistry? _likenessRegistry;
    private readonly INoticeBox? _notice;
    /// <summary>
    /// Every flow built through Flow, kept so Dispose can unhook Completed and dispose each one.
    /// </summary>
    private readonly List<MainWizardFlowViewModel> _flows = [];
    /// <summary>
    /// Maps each flow to the tab it was built for, so OnFlowCompleted knows which tab to advance
    /// from; a flow missing here is never advanced.
    /// </summary>
    private readonly Dictionary<MainWizardFlowViewModel, string> _finishing = [];
    private readonly IFinishedSceneStore? _finishedScenes;
    /// <summary>
    /// Three states: null means the finished-scene store has not been read yet, and true or false
    /// is the remembered answer of KeptPictures.
    /// </summary>
    private bool? _keptPictures;

    /// <summary>The tab id of the train-simply home.</summary>
    private const string TrainingTabId = "training";

    /// <summary>The tab id of the New likeness screen.</summary>
    private const string NewLikenessTabId = "new-likeness";

    /// <summary>The title that screen's window carries, for Alt+Tab and the taskbar.</summary>
    private const string NewLikenessScreenTitle = "Your photographs";

    /// <summary>The tab id of the always-there Machine card.</summary>
    private const string MachineTabId = "machine";

    /// <summary>The tab id of the always-there Cloud GPU card.</summary>
    private const string CloudGpuTabId = "cloud-gpu";

    /// <summary>The title the Training tab carries while the cloud run stands in it.</summary>
    private const string TheRunTitle = "The run";

    /// <summary>The reason the Scenes tab gives while no likeness has been made here.</summary>
    public const string ScenesClosedReason = "Train a likeness first to make Scenes.";

    /// <summary>
    /// Optional: when absent, the Voice and Add a voice tabs get an empty object as their content,
    /// and the New likeness screen gets no voice hand-off.
    /// </summary>
    private readonly Func<VoiceViewModel>? _voice;
    private readonly Func<AddVoiceViewModel>? _addVoice;
    /// <summary>
    /// Set by Create and cleared by Dispose; builders and handlers check it for null, so they
    /// attach nothing and show nothing before Create or after Dispose.
    /// </summary>
    private WorkShellViewModel? _shell;
    /// <summary>
    /// The three work tabs are kept so later code can read their built content and tell the
    /// Training tab its shown run changed.
    /// </summary>
    private WorkTab? _newLikenessTab;
    private WorkTab? _scenesTab;
    private WorkTab? _trainingTab;
    /// <summary>
    /// The one cloud train watch whose PropertyChanged this factory listens to; replaced by
    /// FollowCloudTrainWatch and cleared by Dispose.
    /// </summary>
    private ICalletecCloudTrainWatch? _cloudWatch;
    /// <summary>
    /// Last job id and pressed-here flag seen from the watch, compared against in TakeUpCloudTrain
    /// so the Training tab is shown only on a new press, not on every property change.
    /// </summary>
    private string? _cloudWatchSeenJob;
    private bool _cloudWatchSeenPress;
    /// <summary>
    /// Owned by this factory: disposed when replaced by a run for another job, when dropped in
    /// OnRunAsked, and in Dispose.
    /// </summary>
    private CalletecCloudRunViewModel? _cloudRun;
    private bool _disposed;

    /// <summary>The steps the Training tab's flow walks.</summary>
    public static IReadOnlyCollection<WizardSlot> TrainingSlots { get; } = [WizardSlot.TrainRun];

    /// <summary>
    /// Raised when the Training tab's flow is built, carrying it, so the
    /// caller can hear its finish.
    /// </summary>
    public event EventHandler<MainWizardFlowViewModel>? TrainingFlowBuilt;

    /// <summary>
    /// Takes the factories and services the tabs are built from.
    /// </summary>
    public WorkShellFactory(
        Func<IReadOnlyCollection<WizardSlot>, MainWizardFlowViewModel> flow,
        Func<ScenesViewModel> scenes,
        Func<SettingsViewModel> settings,
        Func<CloudGpuViewModel> cloudGpu,
        Func<AboutViewModel> about,
        Func<MachineViewModel> machine,
        Func<ActivationViewModel> pass,
        Func<NewLikenessViewModel> newLikeness,
        Func<HomeViewModel> home,
        IWizardProjectDraft draft,
        StatusAreaViewModel status,
        ActivityAreaViewModel activity,
        IRunInFlight runInFlight,
        IRunAsked runAsked,
        IChosenVersion? versions = null,
        IPassageRecordStore? passages = null,
        IWorkInProgress? work = null,
        ICalletecCloudJobStarter? calletecJobStarter = null,
        IPhotographToolsInstall? photographTools = null,
        ICalletecCloudJobJournal? calletecCloudJobs = null,
        IMotionSettings? motion = null,
        ISettingsStore? settingsStore = null,
        ILikenessRegistry? likenessRegistry = null,
        INoticeBox? notice = null,
        IFinishedSceneStore? finishedScenes = null,
        Func<VoiceViewModel>? voice = null,
        Func<AddVoiceViewModel>? addVoice = null)
    {
        // Only these fourteen are required; every later parameter may be null and the code checks
        // each one before use.
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(cloudGpu);
        ArgumentNullException.ThrowIfNull(about);
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(pass);
        ArgumentNullException.ThrowIfNull(newLikeness);
        ArgumentNullException.ThrowIfNull(home);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(runInFlight);
        ArgumentNullException.ThrowIfNull(runAsked);

        _flow = flow;
        _scenes = scenes;
        _settings = settings;
        _cloudGpu = cloudGpu;
        _about = about;
        _machine = machine;
        _pass = pass;
        _newLikeness = newLikeness;
        _home = home;
        _draft = draft;
        _status = status;
        _activity = activity;
        _runInFlight = runInFlight;
        _runAsked = runAsked;
        _versions = versions;
        _passages = passages;
        _work = work;
        _calletecJobStarter = calletecJobStarter;
        _photographTools = photographTools;
        _calletecCloudJobs = calletecCloudJobs;
        _motion = motion;
        _settingsStore = settingsStore;
        _likenessRegistry = likenessRegistry;
        _notice = notice;
        _finishedScenes = finishedScenes;
        _voice = voice;
        _addVoice = addVoice;
    }

    /// <summary>The user interface's one window, in the order the user meets it.</summary>
    public WorkShellViewModel Create()
    {
        // A factory already disposed has dropped its subscriptions and flows, so it refuses to
        // build another shell.
        ObjectDisposedException.ThrowIf(_disposed, this);

        var tabs = Tabs();
        var footer = Footer();

        // The home screen is built once here, while the tab screens are built lazily through their
        // WorkTab builders.
        _shell = new WorkShellViewModel(tabs, footer, _status, _activity, _runInFlight, _home(), _work, _settingsStore, _likenessRegistry, PartTabs());
        _shell.PropertyChanged += OnShellChanged;
        _shell.AttachGroupActions(this);
        _settings().AttachMachine(new WorkShellMachineSurface(_shell));
        _settings().AttachCloudGpu(new WorkShellCloudGpuSurface(_shell));
        // The pass ground reaches the same service too.
        _pass().AttachCloudGpu(new WorkShellCloudGpuSurface(_shell));
        _settings().EnsureGraphicsCardLoadedAsync();

        // Each of these facts feeds a tab gate (the Scenes gate reads the chosen version, the
        // Training gate reads the run-asked flag), so any change re-reads the gates.
        _draft.Changed += OnDurableFactsChanged;
        _draft.ScalarChanged += OnDurableFactsChanged;
        if (_versions is not null)
            _versions.Changed += OnDurableFactsChanged;
        _runAsked.Changed += OnRunAsked;

        // Runs after _shell is set, because the screens it builds attach shell surfaces only when
        // a shell exists.
        WatchKeptCalletecCloudJobs();

        return _shell;
    }

    /// <summary>
    /// Picks up cloud runs the journal still holds in flight, when the
    /// starter can poll them: a train run builds the New likeness screen,
    /// which watches it, and a render builds Scenes to watch it there.
    /// </summary>
    private void WatchKeptCalletecCloudJobs()
    {
        // Picking up a kept run needs both a starter that can also poll and a journal to read
        // from; otherwise nothing is resumed.
        if (_calletecJobStarter is not ICalletecCloudJobPoll || _calletecCloudJobs is null)
            return;
        // BuildNewLikeness is called for its side effect: it starts following the screen's cloud
        // train watch, and its return value is discarded here.
        if (_calletecCloudJobs.NewestInFlight("train-pipeline") is not null)
            BuildNewLikeness();
        if (_calletecCloudJobs.NewestInFlight("render") is not null)
            BuildScenes().WatchKeptCalletecCloudRender();
    }


    /// <summary>Stops listening and disposes the flows and the cloud run's stand-in.</summary>
    public void Dispose()
    {
        // A second Dispose returns at once, so the unsubscribes and disposals below run only once.
        if (_disposed) return;

        // Handlers are detached first so no event can reach the shell or the run view model while
        // they are being torn down.
        _draft.Changed -= OnDurableFactsChanged;
        _draft.ScalarChanged -= OnDurableFactsChanged;
        if (_versions is not null)
            _versions.Changed -= OnDurableFactsChanged;
        _runAsked.Changed -= OnRunAsked;
        if (_cloudWatch is not null)
        {
            _cloudWatch.PropertyChanged -= OnCloudWatchChanged;
            _cloudWatch = null;
        }

        _cloudRun?.Dispose();
        _cloudRun = null;
        foreach (var flow in _flows)
        {
            flow.Completed -= OnFlowCompleted;
            flow.Dispose();
        }
        _flows.Clear();
        _finishing.Clear();
        if (_shell is not null)
        {
            _shell.PropertyChanged -= OnShellChanged;
            _shell.DetachLikenesses();
        }
        _shell = null;

        // Set last; FollowCloudTrainWatch and TakeUpCloudTrain check this flag and ignore calls
        // made after disposal.
        _disposed = true;
    }

    /// <summary>
    /// The tabs are stored into fields inside the list expression, so the Training gate, the group
    /// actions and the shell-change handler can reach them later.
    /// </summary>
    private List<WorkTab> Tabs() =>
    [
        _newLikenessTab = new WorkTab(NewLikenessTabId, "New likeness", BuildNewLikeness,
            TabGates.Photographs, "Your photographs are always here.", tabTitle: NewLikenessScreenTitle),
        _trainingTab = new WorkTab(TrainingTabId, "Training",
            () => Flow(TrainingTabId, TrainingSlots),
            CanTrainSimply,
            "Training opens once you start a run on the New likeness screen.",
            null, false,
            stands: () => LocalPassageHoldsTraining ? null : _cloudRun,
            standInTitle: TheRunTitle),
        _scenesTab = new WorkTab("scenes", "Scenes", BuildScenes,
            () => TabGates.Scenes(CompletedVersions()) || KeptPictures(),
            ScenesClosedReason)
    ];

    /// <summary>The tabs a likeness's parts open on.</summary>
    private List<WorkTab> PartTabs() =>
    [
        new WorkTab("voice", "Voice", BuildVoice, () => true, "Voice is always here."),
        new WorkTab("add-voice", "Add a voice", BuildAddVoice, () => true, "Add a voice is always here."),
    ];

    /// <summary>The Voice screen, handing its settings over to the shell.</summary>
    private object BuildVoice()
    {
        // Without a voice factory the tab still gets content: a plain object with nothing to show.
        var voice = _voice?.Invoke();
        if (voice is null) return new object();
        if (_shell is { } shell)
            voice.AttachSettings(new WorkShellSettingsSurface(shell, _settings()));
        return voice;
    }

    /// <summary>The Add a voice screen; a voice added opens its likeness's Voice screen.</summary>
    private object BuildAddVoice()
    {
        var add = _addVoice?.Invoke();
        if (add is null) return new object();
        // The handler reads _shell when the event fires, so a voice added after Dispose opens
        // nothing.
        add.VoiceAdded += (_, likenessId) => _shell?.OpenVoiceOf(likenessId);
        return add;
    }

    /// <summary>
    /// Lets a built Scenes screen follow the likeness chosen in the shell.
    /// </summary>
    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a Scenes screen already built is updated; one built later picks up the chosen
        // likeness itself, because BuildScenes calls FollowTheMenu.
        if (e.PropertyName == nameof(WorkShellViewModel.ChosenLikenessId)
            && _scenesTab is { IsBuilt: true } tab
            && tab.Content is ScenesViewModel screen)
            FollowTheMenu(screen);
    }

    /// <summary>Hands the Scenes screen the likeness chosen in the shell, with its entry.</summary>
    private void FollowTheMenu(ScenesViewModel screen)
    {
        // The likeness id is matched without regard to case; the entry is null when nothing is
        // chosen or no group carries that id, and the screen is still told in both cases.
        var shell = _shell;
        var chosen = shell?.ChosenLikenessId;
        var entry = chosen is null
            ? null
            : shell!.Groups.FirstOrDefault(group => string.Equals(group.LikenessId, chosen, StringComparison.OrdinalIgnoreCase))?.Entry;
        screen.FollowLikeness(chosen, entry);
    }

    /// <summary>The footer's tabs, in order.</summary>
    private List<WorkTab> Footer() => CommonFooter().ToList();

    /// <summary>Pass, Settings, Cloud GPU, Machine and About.</summary>
    private List<WorkTab> CommonFooter() =>
    [
        new WorkTab("pass", "Your pass", _pass,
            () => true, "Your pass is always here."),
        new WorkTab("settings", "Settings", _settings,
            () => true, "Settings are always here."),
        new WorkTab(CloudGpuTabId, "Cloud GPU", _cloudGpu,
            () => true, "Cloud GPU is always here.", tabTitle: "Cloud GPU"),
        new WorkTab(MachineTabId, "Machine", BuildMachine,
            () => true, "The machine readings are always here."),
        new WorkTab("about", "About", _about,
            () => true, "About is always here."),
    ];

    private MachineViewModel BuildMachine()
    {
        // A new machine screen comes from the factory on each call; the Cloud GPU surface and the
        // tab-showing callback are attached only while a shell exists.
        var machine = _machine();
        var shell = _shell;
        if (shell is not null)
        {
            machine.AttachCloudGpu(new WorkShellCloudGpuSurface(shell));
            machine.AttachShowTab(id => shell.Show(id));
        }
        return machine;
    }

    /// <summary>
    /// The one New likeness screen, built on its first showing: it reaches
    /// the Cloud GPU and the settings through the shell, its cloud train
    /// watch is followed here, and it gets the passage records and the
    /// cloud job journal.
    /// </summary>
    private NewLikenessViewModel BuildNewLikeness()
    {
        var screen = _newLikeness();
        var shell = _shell;
        if (shell is not null)
        {
            screen.AttachCloudGpu(new WorkShellCloudGpuSurface(shell));
            screen.AttachSettings(new WorkShellSettingsSurface(shell, _settings()));
            if (_voice is not null)
                screen.VoiceFromVideo = new VoiceScreenHandOff((likenessId, _) => shell.OpenVoiceScreenOf(likenessId));
        }
        // Following the watch comes before attaching the Cloud GPU and journal, so the
        // subscription is in place before the screen can start or resume a run.
        FollowCloudTrainWatch(screen);
        screen.AttachPassageRecords(_passages);
        screen.AttachCalletecCloudGpu(_cloudGpu(), _calletecJobStarter, _calletecCloudJobs);
        // A run the watch already carries is taken up at once.
        TakeUpCloudTrain();
        if (_photographTools is not null)
            screen.AttachPhotographToolsInstall(_photographTools);

        return screen;
    }

    /// <summary>The Scenes tab reached from a menu — a likeness chosen here comes along.</summary>
    private ScenesViewModel BuildScenes()
    {
        var screen = _scenes();
        var shell = _shell;
        if (shell is not null)
        {
            screen.AttachCloudGpu(new WorkShellCloudGpuSurface(shell));
            screen.AttachPhotographs(new WorkShellPhotographsSurface(shell));
            screen.AttachSettings(new WorkShellSettingsSurface(shell, _settings()));
        }
        FollowTheMenu(screen);
        return screen;
    }

    /// <summary>Re-reads the tab gates when a durable fact changes.</summary>
    private void OnDurableFactsChanged(object? sender, EventArgs e) =>
        _shell?.RefreshGates();

    /// <summary>Shows the Training tab when a run is asked for; a withdrawn ask shows no tab.</summary>
    private void OnRunAsked(object? sender, EventArgs e)
    {
        // The run view model re-reads its state first, so HasEnded below reflects the run as it is
        // now.
        _cloudRun?.ReadAgain();
        if (_cloudRun is { } open)
        {
            // A stand-in for a run that has ended, or for another likeness's
            // run, is dropped so its buttons do not stay live.
            if (open.HasEnded
                || ((_cloudWatch as NewLikenessViewModel)?.IsAnotherLikenessesTraining(open.JobId) ?? false))
            {
                open.Dispose();
                _cloudRun = null;
                // Lets the Training tab know it should re-read what it shows.
                _trainingTab?.StandInChanged();
            }
        }
        // Gates are re-read before Show because the Training gate has just changed through the
        // run-asked flag.
        _shell?.RefreshGates();
        if (_runAsked.IsAsked) _shell?.Show(TrainingTabId);
    }

    /// <summary>
    /// Whether the local flow's own panel carries the run's telling. The
    /// passage record is the standing fact: while there is a record —
    /// whatever its verdict — or it cannot be read, the telling belongs to
    /// this flow, not the standing cloud.
    /// </summary>
    private bool LocalPassageHoldsTraining =>
        _passages?.Current is not null || (_passages?.IsUnreadable ?? false);

    /// <summary>
    /// Listens to a watch of a likeness's cloud train run, so that run's
    /// telling stands in the Training tab. Idempotent when the same watch is
    /// asked for again; ignored once the factory has been disposed.
    /// </summary>
    /// <param name="watch">The watch to follow.</param>
    internal void FollowCloudTrainWatch(ICalletecCloudTrainWatch watch)
    {
        ArgumentNullException.ThrowIfNull(watch);

        // Following the same watch again is a no-op, so the seen-job state is not reset and an old
        // press is not shown again as new.
        if (_disposed || ReferenceEquals(_cloudWatch, watch))
            return;

        if (_cloudWatch is not null)
            _cloudWatch.PropertyChanged -= OnCloudWatchChanged;

        _cloudWatch = watch;
        // The seen state is reset for a new watch, so a job it already carries as pressed here
        // counts as a new press.
        _cloudWatchSeenJob = null;
        _cloudWatchSeenPress = false;
        _cloudWatch.PropertyChanged += OnCloudWatchChanged;
    }

    private void OnCloudWatchChanged(object? sender, PropertyChangedEventArgs e) => TakeUpCloudTrain();

    /// <summary>
    /// Builds the stand-in for the watched cloud run, and shows the Training
    /// tab when the run was newly pressed here.
    /// </summary>
    private void TakeUpCloudTrain()
    {
        if (_disposed || _cloudWatch is null)
            return;

        // Example: first change with job A pressed here, seen job null, so newPress is true and
        // Training is shown; the next change with job A still pressed gives newPress false;
        // pressing A again after the flag went false gives true again.
        var job = _cloudWatch.WatchedJobId;
        var pressed = job is not null && _cloudWatch.WatchPressedHere;
        var newPress = pressed
            && (!string.Equals(job, _cloudWatchSeenJob, StringComparison.Ordinal) || !_cloudWatchSeenPress);
        _cloudWatchSeenJob = job;
        _cloudWatchSeenPress = pressed;

        // The seen state is recorded even when there is no job, so a later job counts as new; the
        // existing run view model is kept.
        if (job is null)
            return;

        // A new stand-in only for a job not already in hand.
        var run = _cloudRun;
        // A run view model is replaced when none exists, when its run has ended, or when it
        // belongs to another job; the same live job keeps its view model.
        if (run is null || run.HasEnded || !string.Equals(run.JobId, job, StringComparison.Ordinal))
        {
            _cloudRun?.Dispose();
            _cloudRun = new CalletecCloudRunViewModel(
                _cloudWatch,
                job,
                _motion,
                () => _shell?.Show(NewLikenessTabId),
                () => _shell?.Show("scenes"));
            // Gates are refreshed because the Training gate opens whenever a run view model
            // exists.
            _trainingTab?.StandInChanged();
            _shell?.RefreshGates();
        }

        if (newPress)
            _shell?.Show(TrainingTabId);
    }

    /// <summary>
    /// A guided flow keyed to its tab, so its finish moves on to the next
    /// tab. The Training flow's passage steps get the photographs, Cloud GPU
    /// and settings surfaces, and the flow is announced to the caller.
    /// </summary>
    private WizardShellViewModel Flow(string tabId, IReadOnlyCollection<WizardSlot> slots)
    {
        // The flow is recorded before Completed is wired, so OnFlowCompleted can find its tab id.
        var flow = _flow(slots);
        _flows.Add(flow);
        _finishing[flow] = tabId;
        flow.Completed += OnFlowCompleted;
        // A flow that is already complete raises no Completed event, so its completion is handled
        // here straight away.
        if (flow.IsComplete)
            OnFlowCompleted(flow, EventArgs.Empty);

        if (string.Equals(tabId, TrainingTabId, StringComparison.Ordinal))
        {
            if (_shell is not null)
            {
                // Only passage steps receive the surfaces, and only while a shell exists; each one
                // also registers its passage as the target of the settings repair return.
                foreach (var step in flow.Steps)
                    if (step is PassageStep host)
                    {
                        host.Host.Passage.AttachPhotographs(new WorkShellPhotographsSurface(_shell));
                        host.Host.Passage.AttachCloudGpu(new WorkShellCloudGpuSurface(_shell));
                        host.Host.AttachSettings(new WorkShellSettingsSurface(_shell, _settings()));
                        _settings().AttachRepairReturn(new WorkShellRepairReturnSurface(_shell, host.Host.Passage));
                    }
            }
            // Each passage step gets its run title bar, also when the flow is built while the shell
            // is still being made (a run left going); Make a scene opens Scenes.
            foreach (var host in flow.Steps.OfType<PassageStep>())
                host.Header = new RunHeaderViewModel(host.Host, () => _shell?.Show("scenes"));
            // Raised only for the Training tab's flow, after its steps are wired.
            TrainingFlowBuilt?.Invoke(this, flow);
        }

        return flow.Shell;
    }

    /// <summary>
    /// Moves on from a finished flow's tab.
    /// </summary>
    private void OnFlowCompleted(object? sender, EventArgs e)
    {
        // Completions after Dispose or from senders that are not flows are ignored.
        if (_shell is null || sender is not MainWizardFlowViewModel flow)
            return;

        // Gates are refreshed first so AdvanceFrom sees whether the next tab has just opened.
        _shell.RefreshGates();
        // It stops here when the flow has no tab recorded or the shell moved on to the next tab.
        if (!_finishing.TryGetValue(flow, out var tabId)
            || _shell.AdvanceFrom(tabId))
            return;

        // The next tab is still shut: the flow steps back from its end and
        // the reason the next tab waits on is posted, once.
        flow.Wizard.ReturnFromTheEnd();
        // The waiting reason is posted only when no toast carries the same message, so repeated
        // finishes do not stack duplicate toasts.
        if (_shell.After(tabId)?.Reason is { } waitingFor
            && !_status.Toasts.Any(toast => string.Equals(toast.Message, waitingFor, StringComparison.Ordinal)))
            _status.Post(waitingFor, ToastSeverity.Info);
    }

    /// <summary>
    /// Whether the Training tab opens: once a run is asked for, while more
    /// runs are in flight than the cloud's own, while a passage record
    /// stands or cannot be read, or while a cloud run's stand-in is open.
    /// </summary>
    private bool CanTrainSimply()
    {
        // Example: three runs in flight, two of them the cloud's own, gives 3 > 2, so a local run
        // is in flight and the tab opens; two in flight with two cloud gives false.
        if (_runAsked.IsAsked || _runInFlight.Holds > CalletecCloudHolds)
            return true;
        if (_passages?.Current is not null || (_passages?.IsUnreadable ?? false))
            return true;
        // Any run view model, even one for an ended run, keeps the tab open until OnRunAsked drops
        // it.
        return _cloudRun is not null;
    }

    /// <summary>The cloud's own runs this process's homes hold — the likeness and each part's.</summary>
    private int CalletecCloudHolds =>
        _cloudWatch is NewLikenessViewModel id ? id.CalletecCloudHolds : _cloudWatch?.HoldsATraining == true ? 1 : 0;

    /// <summary>
    /// Whether the install keeps finished-scene pictures; the Scenes tab
    /// opens then too. Read once and remembered.
    /// </summary>
    private bool KeptPictures()
    {
        // The answer is cached after the first read, so pictures kept later do not open the Scenes
        // tab through this check while the factory lives.
        if (_keptPictures is { } kept) return kept;
        // With no store the lifted comparison is false; an IO or access error is cached as false,
        // while any other exception leaves the cache empty so the next call tries again.
        try { _keptPictures = _finishedScenes?.Recall().Count > 0; }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { _keptPictures = false; }
        return _keptPictures.Value;
    }

    /// <summary>
    /// Each group action returns false when its tab has not been built or its content is another
    /// type, so the caller can tell nothing was done.
    /// </summary>
    bool ILikenessGroupActions.RenameOnScenes() =>
        _scenesTab?.Content is ScenesViewModel scenes && scenes.BeginRenameOfChosen();

    bool ILikenessGroupActions.RenameOnPhotographs() =>
        _newLikenessTab?.Content is NewLikenessViewModel screen && screen.AskForTheName();

    bool ILikenessGroupActions.DeleteOnScenes() =>
        _scenesTab?.Content is ScenesViewModel scenes && scenes.AskToDeleteChosen();

    bool ILikenessGroupActions.DeleteOnPhotographs(string likenessId, string name) =>
        _newLikenessTab?.Content is NewLikenessViewModel screen
        && screen.AskToDeleteThisLikeness(likenessId, name);

    void ILikenessGroupActions.Refuse(string heading, string body)
    {
        // Without a notice box the refusal falls back to a toast, which carries the body but not
        // the heading.
        if (_notice is not null)
            _notice.Show(Notice.Answer(heading, body));
        else
            _status.Post(body, ToastSeverity.Info);
    }

    /// <summary>How many versions have finished their run — one while a version is chosen.</summary>
    private int CompletedVersions() => _versions?.Current is null ? 0 : 1;
}
