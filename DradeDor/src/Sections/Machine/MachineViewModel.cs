/*
 * Keeps the Machine section's live picture of this computer and of any rented GPUs. A timer tick
 * posts a sweep to the UI dispatcher and starts following any new pending or running jobs on the
 * local and worker job services. The same tick reads the dataset drive every fifteenth time and
 * samples the local cards, and each background result is posted back to the dispatcher before it
 * changes any state. Job progress goes to Apply: samples that name a worker go to rented devices,
 * created the first time that worker is seen, and samples that name none count as local work.
 * Every change ends in Restate, which rebuilds the verdict, each device's status, the working list
 * and the side panels from the same fields, using the training card that Resolve picks from the
 * stored selection. Start must come before any tick, Stop cancels the timer and the work it
 * started, and Dispose also detaches event handlers and cancels the section-wide token.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.FirstRun;
using DradeDor.Sections.Settings;
using Calletec.Core.Cloud;
using Calletec.Core.Hardware;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Runtime.Resolution;

namespace DradeDor.Sections.Machine;

/// <summary>
/// The Machine section's read of this computer and of every rented GPU doing the run. It turns
/// what the samplers and the workers report into gauges per device, and decides which device is
/// named the training machine.
/// </summary>
public sealed class MachineViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Id of the first local card's device, which LocalAdapterIndex maps to adapter row 0. Other
    /// local devices are matched by an id that starts with local- and ends in their row index.
    /// </summary>
    public const string LocalDeviceId = "local";

    /// <summary>
    /// The interval between ticks of the section's timer.
    /// </summary>
    public static TimeSpan Period { get; } = RemotePollPolicy.AttendedInterval;

    /// <summary>
    /// How long a bar holds its last reading before the device is aged out as no longer sampling.
    /// Three times the run's attended long-running interval.
    /// </summary>
    public static TimeSpan SilentAfter { get; } = RemotePollPolicy.AttendedLongRunningInterval * 3;

    /// <summary>
    /// How long one sampling pass may run before it is abandoned and the local gauges read empty.
    /// </summary>
    public static TimeSpan SampleTimeout { get; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A utilisation at most this percentage counts as the card having gone quiet.
    /// </summary>
    public static double IdleUtilPercentThreshold { get; } = 5;

    /// <summary>
    /// How long on this screen's own clock a reading stays at or below <see cref="IdleUtilPercentThreshold"/>
    /// before the device is aged out as idle.
    /// </summary>
    public static TimeSpan UtilIdleAfter { get; } = SilentAfter;

    /// <summary>
    /// Every collaborator except the clock and the dispatcher may be null. A null one switches off
    /// its own part of the screen: a null sampler means no sampling pass, a null card inventory
    /// means no card names, and a null drive inventory means no drive panel.
    /// </summary>
    private readonly ISystemTelemetrySampler? _sampler;
    private readonly IMachineCardInventory? _cards;
    private readonly IHostMachineInventory? _host;
    private readonly IBaseModelProfile? _baseModel;
    /// <summary>
    /// _jobs is watched on every tick. _workerJobs is asked for a service on every tick, and that
    /// service is watched too unless it is the very same instance as _jobs.
    /// </summary>
    private readonly IJobService? _jobs;
    private readonly Func<IJobService?>? _workerJobs;
    /// <summary>
    /// Its IsRunInProgress drives the preparing state and the Open the run button. Its Run.Place
    /// names the tab that OpenTheRun selects, and training is used when there is no run.
    /// </summary>
    private readonly IWorkInProgress? _work;
    // The store for the graphics card the operator picked, so the screen and the training run read
    // the same choice.
    private readonly IGpuSelectionStore? _selections;
    // The dataset's home drive.
    private readonly IWorkDriveInventory? _drive;
    // What the run would install, so the screen can name what a training machine still needs.
    // This screen reads it and installs nothing.
    private readonly IComputeIntentStore? _computeIntent;
    /// <summary>
    /// Without a registry the drive panel gets no install lines. When the presence check reports
    /// the base model as present, the base model adds no bytes to the drive total.
    /// </summary>
    private readonly IModelRegistry? _registry;
    private readonly IModelPresence? _modelPresence;
    /// <summary>
    /// Set by ApplyDrive while the current answer trains here and still has bytes to bring. While
    /// it is set, a host whose processor and memory both suffice reads Not installed yet instead of
    /// Ready.
    /// </summary>
    private bool _trainingInstallPending;
    /// <summary>
    /// Invoked again on each ToolsAreHere check, so a resolver that throws only makes that one
    /// check answer false.
    /// </summary>
    private readonly Func<IRuntimeResolver>? _runtimeResolver;
    /// <summary>
    /// While this install reports IsRunning, the verdict shows its live status text and the verdict
    /// mark stays Live.
    /// </summary>
    private readonly IPhotographToolsInstall? _photographTools;
    // The clock every reading and every idle judgement reads from, so a test can advance time.
    private readonly TimeProvider _clock;
    // The thread the readings are applied on, so they are applied in the order they were posted.
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Section-wide cancellation, cancelled only in Dispose. The card and host probes run on this
    /// token, so a Stop does not abandon them, and WatchAsync reads it to decide whether to post
    /// Ended.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly CancellationToken _token;
    // Every job already being followed, so a pass over the worker's jobs that finds a new one
    // starts following it and one it has already seen starts nothing.
    private readonly HashSet<JobId> _watched = [];
    // The visit token of the watcher that currently follows each job, so a watcher from an
    // earlier visit leaves a job that a newer watcher has taken over.
    private readonly Dictionary<JobId, CancellationToken> _watchedBy = [];
    /// <summary>
    /// Guards _watched, which WatchNewJobs changes from the timer's thread and each WatchAsync
    /// changes in its finally block.
    /// </summary>
    private readonly Lock _watchGate = new();
    /// <summary>
    /// Jobs whose latest progress named no worker. Any entry makes localWorking true in Restate. A
    /// job leaves the set when a later sample names a worker or when the job ends.
    /// </summary>
    private readonly HashSet<JobId> _liveLocalJobs = [];
    // The cards another computer is renting, by the worker's identifier for them, and which worker
    // each job was started for.
    private readonly Dictionary<string, MachineDeviceViewModel> _rented = new(StringComparer.Ordinal);
    /// <summary>
    /// Each job's worker from its latest sample, so Ended can silence the right rented device.
    /// </summary>
    private readonly Dictionary<JobId, string> _workerOf = [];
    /// <summary>
    /// Rented devices that have read during the current stretch of rented work; Restate clears it
    /// when rented work starts again after none was reading. _sittingAtWork holds whether the
    /// previous Restate saw any rented device reading.
    /// </summary>
    private readonly List<MachineDeviceViewModel> _sitting = [];
    private bool _sittingAtWork;
    // Teardown order: Stop kills the timer (no new callback) then cancels _runCts (kills any work
    // a callback already started).
    private ITimer? _timer;
    /// <summary>
    /// Linked to _token and replaced on each Start. The timer's callbacks and the job watchers they
    /// start run on its token.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Each of these is a 0/1 flag set with Interlocked so that only one probe or pass runs at a
    /// time. _sampling and _readingDrive are released when their pass ends. The two asked flags are
    /// never reset, so the cards and the host are read once for the life of the section, even
    /// across Stop and Start.
    /// </summary>
    private int _sampling;
    private int _askedWhatCardsThese;
    private int _askedWhatHostThis;
    private int _readingDrive;
    // The tick the drive is read on, reset on every Start.
    private int _ticks;
    /// <summary>
    /// Taken together, these two mean the card list came back empty. Until the first read, the
    /// screen never concludes that there is no card.
    /// </summary>
    private bool _cardsRead;
    private bool _noCard;
    private bool _disposed;
    private string _verdict = "Nothing is running.";
    private MachineStatusMark _verdictMark = MachineStatusMark.Waiting;
    /// <summary>
    /// Recomputed by Resolve. Restate treats it as null once the cards have been read and none was
    /// found.
    /// </summary>
    private MachineDeviceViewModel? _trainer;
    /// <summary>
    /// Both are attached after construction. Until they are, the rent command and the open-the-run
    /// command cannot execute.
    /// </summary>
    private ICloudGpuSurface? _cloudGpu;
    private Action<string>? _showTab;

    /// <summary>
    /// Only the clock and the dispatcher are required. The constructor builds Local as the only
    /// device and judges it against the base model. It then runs Resolve and Restate, so the page
    /// is consistent before any reading arrives.
    /// </summary>
    public MachineViewModel(
        ISystemTelemetrySampler? sampler,
        IJobService? jobs,
        TimeProvider clock,
        IUiDispatcher dispatcher,
        IMachineCardInventory? cards = null,
        IHostMachineInventory? host = null,
        IBaseModelProfile? baseModel = null,
        Func<IJobService?>? workerJobs = null,
        IWorkInProgress? work = null,
        IGpuSelectionStore? selections = null,
        IWorkDriveInventory? drive = null,
        IComputeIntentStore? computeIntent = null,
        IModelRegistry? registry = null,
        IModelPresence? modelPresence = null,
        Func<IRuntimeResolver>? runtimeResolver = null,
        IPhotographToolsInstall? photographTools = null)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(dispatcher);

        _sampler = sampler;
        _cards = cards;
        _host = host;
        _baseModel = baseModel;
        _jobs = jobs;
        _workerJobs = workerJobs;
        _work = work;
        _selections = selections;
        _drive = drive;
        _computeIntent = computeIntent;
        _registry = registry;
        _modelPresence = modelPresence;
        _runtimeResolver = runtimeResolver;
        _photographTools = photographTools;
        _clock = clock;
        _dispatcher = dispatcher;
        // The verdict reads whether a run is in progress, so the section restates when the work
        // changes. The subscription is detached in Dispose.
        if (_work is not null)
        {
            _work.PropertyChanged += OnWorkInProgressChanged;
        }

        // This handler posts Restate through the dispatcher rather than running it directly,
        // unlike the work-in-progress handler.
        _photographTools?.PropertyChanged += OnPhotographToolsChanged;

        // Cached because _cts is disposed in Dispose, and reading Token from a disposed source
        // throws.
        _token = _cts.Token;
        Local = new MachineDeviceViewModel(LocalDeviceId, "Graphics card", isLocal: true, detail: "");
        Devices = [Local];
        // The host panel wraps Local, so the host tile and the first card share one device view
        // model.
        Host = new MachineHostViewModel(Local);
        // Null where the screen was opened with no inventory of the drives; the panel is then not
        // in the layout.
        Drive = drive is null ? null : new MachineDriveViewModel();
        Working = [];
        Here = [];
        // Each command's CanExecute reads the attached surface or action, so attaching one must
        // raise NotifyCanExecuteChanged.
        RentAGpuCommand = new RelayCommand(RentAGpu, () => _cloudGpu is not null);
        OpenTheRunCommand = new RelayCommand(OpenTheRun, () => _showTab is not null);
        Local.JudgeAgainst(_baseModel);
        Resolve();
        Restate();
    }

    /// <summary>This computer's first graphics card; "Graphics card" with no name until the cards
    /// have been read.</summary>
    public MachineDeviceViewModel Local { get; }

    /// <summary>Every device, the computer's cards first and rented cards in the order they were
    /// first reached.</summary>
    public ObservableCollection<MachineDeviceViewModel> Devices { get; }

    /// <summary>
    /// The devices doing the work for this run.
    /// </summary>
    public ObservableCollection<MachineDeviceViewModel> Working { get; }

    /// <summary>True when more than one device is doing the work for this run.</summary>
    public bool ManyAtWork => Working.Count > 1;

    /// <summary>The computer the run runs on.</summary>
    public MachineHostViewModel Host { get; }

    /// <summary>
    /// The home drive of the dataset the run would work over. Null where the screen was opened
    /// with no way to read a drive.
    /// </summary>
    public MachineDriveViewModel? Drive { get; }

    /// <summary>True while a drive read is in flight, so a second read does not start.</summary>
    internal bool ReadingDrive => Volatile.Read(ref _readingDrive) == 1;

    /// <summary>
    /// The panels the screen shows beside the working devices, in display order, with the host first.
    /// </summary>
    public ObservableCollection<object> Here { get; }

    /// <summary>
    /// True when this computer has no graphics card, or its training card is too small and no other
    /// local card can train, while nothing is working.
    /// </summary>
    public bool NothingHereCanTrain { get; private set; }

    /// <summary>
    /// The device training runs on: the local card the selection resolves to, else the local device.
    /// </summary>
    public MachineDeviceViewModel? Trainer => _trainer;

    /// <summary>The verdict line — what the machine is doing right now.</summary>
    public string Verdict
    {
        get => _verdict;
        private set => SetProperty(ref _verdict, value);
    }

    /// <summary>The mark beside <see cref="Verdict"/>.</summary>
    public MachineStatusMark VerdictMark
    {
        get => _verdictMark;
        private set
        {
            // VerdictStatus combines both fields, so it is raised again when the mark changes.
            // Restate raises it on every call as well, to cover changes in the text.
            if (SetProperty(ref _verdictMark, value))
            {
                OnPropertyChanged(nameof(VerdictStatus));
            }
        }
    }

    /// <summary>The verdict and its mark as one value.</summary>
    public MachineStatus VerdictStatus => new(_verdict, _verdictMark);

    /// <summary>True while the work is being done on a rented card.</summary>
    public bool WorkIsRented => _rented.Values.Any(device => device.IsReading);

    /// <summary>True when this computer cannot train and a rented card can be offered.</summary>
    public bool ShowsRentAGpu => NothingHereCanTrain && _cloudGpu is not null;

    /// <summary>Asks for the rented card's form.</summary>
    public IRelayCommand RentAGpuCommand { get; }

    /// <summary>
    /// True when the section can select the run's tab and a run is in progress.
    /// </summary>
    public bool ShowsOpenTheRun => _showTab is not null && (_work?.IsRunInProgress ?? false);

    /// <summary>
    /// The command that selects the run's own tab.
    /// </summary>
    public IRelayCommand OpenTheRunCommand { get; }

    /// <summary>The command's label.</summary>
    public const string OpenTheRunLabel = "Open the run";

    /// <summary>
    /// Attaches the screen to the action that selects the run's own tab.
    /// </summary>
    /// <param name="showTab">Selects the run's tab in the shell.</param>
    public void AttachShowTab(Action<string> showTab)
    {
        ArgumentNullException.ThrowIfNull(showTab);

        _showTab = showTab;
        OnPropertyChanged(nameof(ShowsOpenTheRun));
        OpenTheRunCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Attaches the section to the Settings surface that owns the rented-card form.
    /// </summary>
    public void AttachCloudGpu(ICloudGpuSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);

        _cloudGpu = surface;
        RentAGpuCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowsRentAGpu));
    }

    /// <summary>
    /// Starts the reading tick. The cards and the host are read once per section.
    /// </summary>
    public void Start()
    {
        // A second Start while the timer runs does nothing, and so does any Start after Dispose.
        if (_disposed || _timer is not null)
        {
            return;
        }

        // A new linked source for each visit, so Stop can cancel this visit's work without
        // cancelling the section token.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(_token);
        // Interlocked.Exchange returns the old flag, so only the first Start ever launches the
        // card probe. The probe runs on the section token, not on the visit token.
        if (_cards is { } cards && Interlocked.Exchange(ref _askedWhatCardsThese, 1) == 0)
        {
            _ = IdentifyLocalAsync(cards, _token);
        }
        if (_host is { } host && Interlocked.Exchange(ref _askedWhatHostThis, 1) == 0)
        {
            _ = DescribeHostAsync(host, _token);
        }

        Resolve();
        Restate();
        // Resetting the counter to zero makes the first tick of this visit read the drive.
        Interlocked.Exchange(ref _ticks, 0);
        // Captured once, so callbacks from this timer keep this visit's token even after a later
        // Start replaces _runCts.
        var visit = _runCts.Token;
        // A due time of zero fires the first tick at once; later ticks come every Period on the
        // injected clock.
        _timer = _clock.CreateTimer(_ => OnTick(visit), null, TimeSpan.Zero, Period);
    }

    /// <summary>
    /// Stops the reading tick and every job being followed.
    /// </summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        // The field is cleared before the source is cancelled and disposed, so nothing reads a
        // disposed source from the field afterwards.
        var runCts = _runCts;
        _runCts = null;
        runCts?.Cancel();
        runCts?.Dispose();
        // Clearing _watched lets the next Start follow jobs that are still running again.
        // Cancelled watchers also remove their own ids in their finally block.
        lock (_watchGate)
        {
            _watched.Clear();
        }
    }

    private void RentAGpu() => _cloudGpu?.Show();

    /// <summary>
    /// Asks the shell to show the run's own tab.
    /// </summary>
    private void OpenTheRun() => _showTab?.Invoke(_work?.Run?.Place ?? "training");

    /// <summary>
    /// Checks run in order and the first match wins: rented work with no local work, then local
    /// preparation, then cannot train, then nothing read yet, then whether both figures suffice.
    /// For example, a rented card reading with no local job gives Not doing this work, even when
    /// this computer could train.
    /// </summary>
    private MachineStatus HostStatus(bool rented, bool localWorking, bool localPreparing)
    {
        if (rented && !localWorking)
        {
            // Another GPU is doing the work; this machine is not.
            return new MachineStatus("Not doing this work", MachineStatusMark.Quiet);
        }
        if (localPreparing)
        {
            return new MachineStatus("Reading photographs", MachineStatusMark.Live);
        }
        if (NothingHereCanTrain)
        {
            return new MachineStatus("Cannot train", MachineStatusMark.Error);
        }
        // No judgement yet: neither the processor nor the memory has been read.
        if (string.Equals(Local.ProcessorSufficiencyText, "—", StringComparison.Ordinal)
            && string.Equals(Local.MemorySufficiencyText, "—", StringComparison.Ordinal))
        {
            return MachineStatus.None;
        }
        // Ready, or Not installed yet, needs neither the processor nor the memory to warn. A
        // single warning gives Too little.
        if (!Local.ProcessorSufficiencyIsWarn && !Local.MemorySufficiencyIsWarn)
        {
            return _trainingInstallPending
                ? new MachineStatus("Not installed yet", MachineStatusMark.Waiting)
                : new MachineStatus("Ready", MachineStatusMark.Good);
        }
        return new MachineStatus("Too little", MachineStatusMark.Warn);
    }

    /// <summary>The verdict with the rented devices that have stopped appended.</summary>
    private string WithStopped(string verdict)
    {
        // Only remembered rented devices count, so a device left over from an earlier stretch of
        // rented work is not reported.
        var elsewhere = _sitting.Where(device => device.HasStopped).ToArray();
        if (elsewhere.Length == 0)
        {
            return verdict;
        }

        // The newest last reading among the stopped devices is passed on. A device with no last
        // reading counts as the default timestamp.
        var ago = elsewhere.Max(device => device.LastRead.GetValueOrDefault());
        return $"{verdict} {MachineCopy.RentedStopped(elsewhere.Length, ago)}";
    }

    /// <summary>
    /// The verdict with the remembered rented devices appended once every one of them has stopped.
    /// </summary>
    private string AfterTheSitting(string verdict)
    {
        // Unlike WithStopped, this adds text only when every remembered device has stopped. One
        // device still reading leaves the verdict unchanged.
        if (_sitting.Count == 0 || _sitting.Any(device => !device.HasStopped))
        {
            return verdict;
        }

        var ago = _sitting.Max(device => device.LastRead.GetValueOrDefault());
        return $"{verdict} {MachineCopy.SittingStopped(_sitting.Count, ago)}";
    }

    /// <summary>The status a local device prints, named by its state rather than by its gauges.</summary>
    private static MachineStatus LocalStatus(
        MachineDeviceViewModel device,
        MachineDeviceViewModel? trainer,
        bool localWorking,
        bool localPreparing,
        bool rented,
        bool training)
    {
        // A device that has stopped says so before anything else.
        if (device.HasStopped)
        {
            return new MachineStatus("Stopped", MachineStatusMark.Spent);
        }

        // Every card other than the trainer reads Not in use or Too small to train, marked Quiet,
        // whatever the run is doing.
        if (device != trainer)
        {
            // A card that is not the training card.
            if (!device.IsTooSmallToTrain)
            {
                return new MachineStatus("Not in use", MachineStatusMark.Quiet);
            }

            return new MachineStatus("Too small to train", MachineStatusMark.Quiet);
        }

        // For the trainer, local work outranks preparing, which outranks rented work elsewhere.
        // The size check only decides once none of those applies.
        if (localWorking)
        {
            return new MachineStatus(training ? "Training" : "Working", MachineStatusMark.Live);
        }
        if (localPreparing)
        {
            return new MachineStatus("Waiting", MachineStatusMark.Waiting);
        }
        if (rented)
        {
            return new MachineStatus("Not doing this work", MachineStatusMark.Quiet);
        }
        if (!device.IsTooSmallToTrain)
        {
            return new MachineStatus("Ready", MachineStatusMark.Good);
        }

        // Too small on the trainer carries an Error mark, while the same size on a spare card
        // carries only Quiet.
        return new MachineStatus("Too small to train", MachineStatusMark.Error);
    }

    /// <summary>The status a rented device prints.</summary>
    private static MachineStatus RentedStatus(MachineDeviceViewModel device, bool training)
    {
        if (device.HasStopped)
        {
            return new MachineStatus("Stopped", MachineStatusMark.Spent);
        }
        // A device that has never held a reading waits instead of claiming to be working.
        if (!device.HasAnyHistory)
        {
            return new MachineStatus("No readings yet", MachineStatusMark.Waiting);
        }
        return new MachineStatus(training ? "Training" : "Working", MachineStatusMark.Live);
    }

    /// <summary>
    /// Rebuilds the target only when its members or their order differ by reference, so an
    /// unchanged list raises no collection events. Any difference clears the target and refills it
    /// rather than moving single items.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> target, List<T> wanted)
        where T : class
    {
        if (target.Count == wanted.Count && target.SequenceEqual(wanted, ReferenceEqualityComparer.Instance))
        {
            return;
        }

        target.Clear();
        foreach (var item in wanted)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Worker id w1 with pool p gives "w1 on p". With no pool it gives the worker id alone, and an
    /// empty string when there is no worker id either.
    /// </summary>
    private static string Describe(JobProgress progress)
        => progress.GpuPool is { } pool
            ? string.Create(CultureInfo.InvariantCulture, $"{progress.WorkerId} on {pool}")
            : progress.WorkerId ?? string.Empty;

    /// <summary>The readings a worker's progress carries.</summary>
    private static SystemTelemetrySample ReadingsOf(JobProgress progress)
        => new(progress.GpuUtilPercent, progress.VramUsedMb, progress.VramTotalMb,
            progress.CpuPercent, progress.RamUsedMb, progress.RamTotalMb,
            progress.GpuTemperatureC, progress.GpuPowerDrawWatts, progress.GpuPowerLimitWatts,
            progress.GpuThermalThrottling, progress.GpuPowerCapThrottling);

    /// <summary>
    /// Runs on the timer's thread. Any state change is posted to the dispatcher; the tick itself
    /// only updates the counters and flags and the watched set under its lock.
    /// </summary>
    private void OnTick(CancellationToken token)
    {
        // A tick that fires after Stop cancelled its visit returns here.
        if (token.IsCancellationRequested)
        {
            return;
        }

        // The sweep is posted rather than run, so ageing reads device state on the dispatcher
        // thread, as every Apply does.
        _dispatcher.Post(Sweep);
        // The drive is read on its own, longer cadence rather than every tick. The counter is
        // reset on Start, so a restarted timer reads the drive on its first tick.
        if (_drive is not null
            && unchecked(Interlocked.Increment(ref _ticks) - 1) % DriveReadEvery == 0
            && Interlocked.CompareExchange(ref _readingDrive, 1, 0) == 0)
        {
            // The increment returns 1 on the first tick, and 1 − 1 = 0 with 0 % 15 = 0, so ticks
            // 1, 16 and 31 read the drive. The CompareExchange skips a read while the last one is
            // still running.
            _ = ReadDriveAsync(_drive, token);
        }
        // At most one sampling pass at a time: while the previous pass still holds the flag, this
        // tick skips sampling.
        if (_sampler is not null && Interlocked.CompareExchange(ref _sampling, 1, 0) == 0)
        {
            _ = SampleOnceAsync(_sampler, token);
        }

        // Jobs are listed last: a worker that does not answer holds this tick until its connect
        // times out, and the drive and the gauges must not wait for it.
        WatchNewJobs(token);
    }

    /// <summary>
    /// How many ticks pass between reads of the base model's home drive.
    /// </summary>
    public const int DriveReadEvery = 15;

    /// <summary>
    /// A failed probe posts nothing, so Local keeps the title Graphics card with no adapter,
    /// _cardsRead stays false and no card is never concluded.
    /// </summary>
    private async Task IdentifyLocalAsync(IMachineCardInventory inventory, CancellationToken token)
    {
        try
        {
            var cards = await inventory.ReadAsync(token).ConfigureAwait(false);
            _dispatcher.Post(() => ApplyCards(cards));
        }
        catch (OperationCanceledException)
        {
            // The section was torn down before the read came back.
        }
        catch (Exception)
        {
            // A card probe that failed names nothing; it must not take the reading tick down with it.
        }
    }

    /// <summary>
    /// Unlike the card probe, a failed host probe still posts a description with no facts.
    /// </summary>
    private async Task DescribeHostAsync(IHostMachineInventory inventory, CancellationToken token)
    {
        try
        {
            var facts = await inventory.ReadAsync(token).ConfigureAwait(false);
            _dispatcher.Post(() => ApplyHostFacts(facts));
        }
        catch (OperationCanceledException)
        {
            // Section torn down before the read returned.
        }
        catch (Exception)
        {
            // A probe that failed names nothing.
            _dispatcher.Post(() => Local.DescribeHost(null, _baseModel));
        }
    }

    /// <summary>
    /// drive.Read is synchronous, so it runs on the thread pool. The token given to Task.Run only
    /// keeps the work from starting once cancellation is requested.
    /// </summary>
    private async Task ReadDriveAsync(IWorkDriveInventory drive, CancellationToken token)
    {
        try
        {
            var reading = await Task.Run(drive.Read, token).ConfigureAwait(false);
            _dispatcher.Post(() => ApplyDrive(reading));
        }
        catch (OperationCanceledException)
        {
            // Torn down mid-read; the next Start reads again.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Nothing was learned this tick; the panel keeps the line it last printed until the
            // next read says otherwise.
        }
        finally
        {
            // Released on every outcome, so the next due tick can read again.
            Interlocked.Exchange(ref _readingDrive, 0);
        }
    }

    /// <summary>
    /// Writes this computer's graphics cards: the first one onto <see cref="Local"/>, every other
    /// one as a local device of its own.
    /// </summary>
    public void ApplyCards(IReadOnlyList<GpuInfo> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);

        // Secondary local devices are rebuilt on every call, so a later call with fewer cards
        // leaves none behind. Local itself is kept and renamed.
        RemoveSecondaryLocalDevices();
        _cardsRead = true;
        _noCard = cards.Count == 0;
        // An empty list returns Local to its unnamed state with no adapter, and Restate then
        // reports no graphics card.
        if (cards.Count == 0)
        {
            Local.Retitle("Graphics card");
            Local.Identify(null);
            Local.JudgeAgainst(_baseModel);
            Resolve();
            Restate();
            return;
        }

        Local.Retitle(cards[0].Name.Trim());
        Local.IdentifyLocalAdapter(cards[0]);
        Local.JudgeAgainst(_baseModel);
        // Card i is inserted at position i, after Local and ahead of any rented device, which
        // keeps local cards first. For example, three cards give Local, card 1, card 2, then the
        // rented devices.
        for (var i = 1; i < cards.Count; i++)
        {
            var card = cards[i];
            var device = new MachineDeviceViewModel(MachineCopy.LocalAdapterId(card.Index), card.Name.Trim(), true, "");
            device.IdentifyLocalAdapter(card);
            device.JudgeAgainst(_baseModel);
            Devices.Insert(i, device);
        }

        // Resolve runs again because the stored selection can only land on cards that are now
        // known.
        Resolve();
        Restate();
    }

    private void RemoveSecondaryLocalDevices()
    {
        // Walks backwards so that RemoveAt does not shift the entries still to be visited.
        for (var i = Devices.Count - 1; i >= 0; i--)
        {
            var device = Devices[i];
            if (device.IsLocal && device != Local)
            {
                Devices.RemoveAt(i);
            }
        }
    }

    /// <summary>Writes what the host's processor and memory are.</summary>
    public void ApplyHostFacts(HostMachineFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        Local.DescribeHost(facts, _baseModel);
        Restate();
    }

    /// <summary>
    /// Writes the home drive's reading together with what the current answer would bring onto it.
    /// </summary>
    public void ApplyDrive(WorkDriveReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);

        // The judgement is recomputed on every reading, so a change of intent or a base model
        // arriving shows on the next drive read.
        var judgement = DriveJudgementForCurrentAnswer();
        // Pending means bytes are still to come and the run trains here. For example, with the
        // base weights present and the runtime missing, RuntimeBytes alone makes the count above
        // zero.
        var willTrainHere = judgement is { ComesBytes: > 0, TrainsHere: true };
        if (judgement is { } delivery)
        {
            Drive?.Read(
                reading,
                delivery.Lines,
                delivery.ComesBytes,
                delivery.SpokenInstall,
                delivery.TrainsHere);
        }
        else
        {
            // Without a registry the panel gets only the drive's own figures: no lines, zero
            // bytes, no install text, and trains here.
            Drive?.Read(reading, null, 0, null, true);
        }

        // Restate runs only when pending flips, so a repeated drive reading does not repaint the
        // page.
        if (willTrainHere != _trainingInstallPending)
        {
            _trainingInstallPending = willTrainHere;
            Restate();
        }
    }

    /// <summary>The work this computer's answer brings, worded and sized, or null while there is
    /// no registry to measure it against.</summary>
    private DriveJudgement? DriveJudgementForCurrentAnswer()
    {
        if (_registry is null)
        {
            return null;
        }

        // With no intent store, the local intent is assumed.
        var answer = WhatThisChoiceBrings.For(_registry, _computeIntent?.Current ?? ComputeIntent.ThisMachine, machineCanHostCuda: true);
        var basePresent = _modelPresence?.IsPresent ?? false;
        var willRunOn = ToolsAreHere();
        // An answer that keeps no base weights does not train here.
        var trainsHere = !answer.KeepsNoBaseWeights;
        // Only what is missing counts. For example, an artifact of 4,000 bytes and a runtime of
        // 2,000 bytes, with the base present and the tools absent, give 2,000. With both present
        // the total is 0 and there is no spoken install line.
        var comesBytes = (basePresent ? 0 : answer.ArtifactBytes) + (willRunOn ? 0 : answer.RuntimeBytes);
        return new(
            answer.SpaceLines(willRunOn, basePresent),
            comesBytes,
            comesBytes > 0 ? answer.SpokenInstall(willRunOn) : null,
            trainsHere);
    }

    /// <summary>What the drive panel is given: the free-space lines, the bytes that would arrive,
    /// the spoken install line, and whether the run trains here.</summary>
    private readonly record struct DriveJudgement(DriveSpaceLines Lines, long ComesBytes, string? SpokenInstall, bool TrainsHere);

    /// <summary>True when every runtime component is already in place or runs in development mode.
    /// False while the resolver cannot answer.</summary>
    private bool ToolsAreHere()
    {
        // With no resolver the tools count as absent, so their bytes are added to the drive total.
        if (_runtimeResolver is null)
        {
            return false;
        }

        try
        {
            var resolver = _runtimeResolver();
            // Each component needs a dev-mode environment or an interpreter file on disk. All
            // returns true when the component list is empty.
            return RuntimeComponentsHere.For(_computeIntent?.Current ?? ComputeIntent.ThisMachine, true)
                .All(component =>
                {
                    var environment = resolver.Resolve(component);
                    return environment.IsDevMode || File.Exists(environment.InterpreterPath);
                });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A machine that cannot resolve the runtime answers as not installed.
            return false;
        }
    }

    /// <summary>Writes this computer's reading.</summary>
    public void ApplyLocal(SystemTelemetrySample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // A single sample is treated as adapter row 0, which LocalDeviceForIndex maps to Local.
        ApplyLocalAdapters([(0, sample)]);
    }

    /// <summary>Writes every visible local graphics-card reading from one full-list sampler result.</summary>
    /// <param name="adapters">The local graphics-card row index and latest reading for that row.</param>
    public void ApplyLocalAdapters(IReadOnlyList<(int Index, SystemTelemetrySample Sample)> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);

        foreach (var (index, sample) in adapters)
        {
            // A row whose index matches no local device is dropped without effect.
            LocalDeviceForIndex(index)?.Apply(sample, _clock.GetUtcNow());
        }

        Restate();
    }

    /// <summary>Fills in an empty reading for every local graphics-card row the reading omitted.</summary>
    internal static IReadOnlyList<(int Index, SystemTelemetrySample Sample)> CompleteLocalAdapterSamples(
        IReadOnlyList<(int Index, SystemTelemetrySample Sample)> adapters,
        IReadOnlyList<int> localIndices)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        ArgumentNullException.ThrowIfNull(localIndices);

        // A later reading for the same index overwrites an earlier one.
        var byIndex = new Dictionary<int, SystemTelemetrySample>();
        foreach (var (index, sample) in adapters)
        {
            byIndex[index] = sample;
        }

        // The output follows localIndices in order and length. For example, readings for rows 0
        // and 3 with local indices 0 and 1 give row 0 with its reading and row 1 empty, and row 3
        // is dropped.
        var complete = new List<(int Index, SystemTelemetrySample Sample)>(localIndices.Count);
        foreach (var index in localIndices)
        {
            complete.Add((index, byIndex.GetValueOrDefault(index, SystemTelemetrySample.Empty)));
        }

        return complete;
    }

    private MachineDeviceViewModel? LocalDeviceForIndex(int index)
    {
        foreach (var device in Devices)
        {
            if (device.IsLocal && LocalAdapterIndex(device) == index)
            {
                return device;
            }
        }

        return null;
    }

    private List<int> LocalAdapterIndices()
    {
        var indices = new List<int>();
        foreach (var device in Devices)
        {
            if (device.IsLocal)
            {
                var index = LocalAdapterIndex(device);
                if (index >= 0)
                {
                    indices.Add(index);
                }
            }
        }

        return indices;
    }

    /// <summary>
    /// Gives every known local row an empty reading; the sampling pass posts this when its deadline
    /// ends the call.
    /// </summary>
    private IReadOnlyList<(int Index, SystemTelemetrySample Sample)> EmptyLocalAdapterSamples()
    {
        var indices = LocalAdapterIndices();
        if (indices.Count == 0)
        {
            return [(0, SystemTelemetrySample.Empty)];
        }

        return CompleteLocalAdapterSamples([], indices);
    }

    /// <summary>
    /// local maps to 0 and local-2 maps to 2. Any other id, including an id starting with local-
    /// followed by no number, maps to −1.
    /// </summary>
    private static int LocalAdapterIndex(MachineDeviceViewModel device)
    {
        if (device.Id == LocalDeviceId)
        {
            return 0;
        }

        return device.Id.StartsWith("local-", StringComparison.Ordinal)
            && int.TryParse(device.Id.AsSpan("local-".Length), out var index)
                ? index
                : -1;
    }

    /// <summary>Writes one job's latest sample to the device that produced it. A sample that names
    /// no worker is this computer's own.</summary>
    public void Apply(JobId id, JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        var worker = progress.WorkerId;
        // A worker id made only of whitespace counts as no worker.
        if (worker is null || string.IsNullOrWhiteSpace(worker))
        {
            // A job that names no worker is work this computer does itself.
            _liveLocalJobs.Add(id);
            Restate();
            return;
        }

        // A job that now names a worker stops counting as local work, and its worker mapping
        // follows the latest sample.
        _liveLocalJobs.Remove(id);
        _workerOf[id] = worker;

        // A new worker gets the next ordinal name, so the third distinct worker is named for 3,
        // and it is added after every existing device.
        if (!_rented.TryGetValue(worker, out var device))
        {
            device = new MachineDeviceViewModel(worker, MachineCopy.RentedDeviceName(_rented.Count + 1),
                isLocal: false, Describe(progress));
            _rented[worker] = device;
            Devices.Add(device);
        }
        else
        {
            // A known worker: restate its sub-label from the latest progress.
            device.Describe(Describe(progress));
        }

        device.Apply(ReadingsOf(progress), _clock.GetUtcNow());
        Restate();
    }

    /// <summary>Stops following one job and silences the rented device it ran on.</summary>
    public void Ended(JobId id)
    {
        // The job leaves the local set either way. A rented device is silenced only when the job's
        // worker is known, and the mapping is dropped, so a second Ended changes nothing more.
        _liveLocalJobs.Remove(id);
        if (_workerOf.TryGetValue(id, out var worker)
            && _rented.TryGetValue(worker, out var device))
        {
            _workerOf.Remove(id);
            device.Silence();
        }
        Restate();
    }

    /// <summary>Ages out every device whose samples stopped or whose card has gone idle, and
    /// refreshes how fresh each reading is.</summary>
    public void Sweep()
    {
        // One clock reading for the whole pass, so every device is judged against the same
        // instant.
        var now = _clock.GetUtcNow();
        foreach (var device in Devices)
        {
            // A device aged out for silence is not also checked for idleness in the same pass.
            if (!AgeOutIfSamplesStopped(device, now))
            {
                AgeOutIfUtilIdle(device, now);
            }
            device.RefreshFreshness(now);
        }
        Restate();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Handlers are detached even on a repeated call. Only the first call stops the timer and
        // cancels the section token.
        if (_work is not null)
        {
            _work.PropertyChanged -= OnWorkInProgressChanged;
        }

        _photographTools?.PropertyChanged -= OnPhotographToolsChanged;

        if (_disposed)
        {
            return;
        }

        // Stop runs first, so the linked visit source is cancelled and disposed before the section
        // source it is linked to.
        Stop();
        _cts.Cancel();
        _cts.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Ages out a reading device whose last sample is older than <see cref="SilentAfter"/>.
    /// </summary>
    private static bool AgeOutIfSamplesStopped(MachineDeviceViewModel device, DateTimeOffset now)
    {
        // A device that is not reading or has no reading is left alone. A device whose last
        // reading is exactly SilentAfter old is aged out, and one a moment younger is not.
        if (!device.IsReading || device.LastRead is not { } lastRead
            || now - lastRead < SilentAfter)
        {
            return false;
        }

        device.AgeOutStaleSamples();
        return true;
    }

    /// <summary>
    /// A reading device that does not carry the run, whose held reading says its GPU is idle and
    /// has said so for <see cref="UtilIdleAfter"/> on this screen's own clock, is aged out as idle.
    /// Any other reading restarts the idle watch.
    /// </summary>
    private static void AgeOutIfUtilIdle(MachineDeviceViewModel device, DateTimeOffset now)
    {
        // Devices that carry the run are never aged out for idleness; their idle watch restarts on
        // every sweep.
        if (!device.IsReading || device.CarriesTheRun
            || device.LastSample is not { } sample)
        {
            device.ResetUtilIdleWatch();
            return;
        }

        // With the threshold at 5, a reading of 5 counts as idle and 6 does not. A reading with no
        // utilisation figure never counts as idle.
        if (!IsUtilIdle(sample))
        {
            device.ResetUtilIdleWatch();
            return;
        }

        // Records this idle sighting. The device is aged out once idleness has held for
        // UtilIdleAfter on this clock and the device has some history.
        device.NoteUtilIdle(now);
        if (device.UtilIdleSince is { } since
            && now - since >= UtilIdleAfter
            && device.HasAnyHistory)
        {
            device.AgeOutUtilIdle();
        }
    }

    /// <summary>True when the sample's GPU utilisation is at or below
    /// <see cref="IdleUtilPercentThreshold"/>. A reading with no utilisation figure is not called idle.</summary>
    private static bool IsUtilIdle(SystemTelemetrySample sample)
        => sample.GpuUtilPercent is { } percent && percent <= IdleUtilPercentThreshold;

    /// <summary>
    /// Resolves the operator's selection against this computer's own cards and lands
    /// <see cref="_trainer"/> on that card's <see cref="Devices"/> entry, or on <see cref="Local"/>.
    /// </summary>
    private void Resolve()
    {
        // Only local devices with a read adapter become candidates. Before the cards are read, or
        // when there are none, the trainer is simply Local.
        var cards = new List<GpuCandidate>();
        foreach (var device in Devices)
        {
            if (device is { IsLocal: true, Adapter: { } adapter })
            {
                cards.Add(new GpuCandidate(
                    adapter.Index,
                    adapter.Name,
                    adapter.TotalMb,
                    adapter.FreeMb,
                    adapter.ComputeCapability,
                    adapter.DrivesADisplay));
            }
        }
        if (cards.Count == 0)
        {
            _trainer = Local;
            return;
        }

        var selection = _selections?.Selection;
        // The resolver's chosen index is matched back to a device. A null index matches a local
        // device with no adapter, and no match at all falls back to Local.
        var resolved = GpuChoiceResolver.Resolve(selection, cards);
        var index = resolved.Index;
        _trainer = Devices.FirstOrDefault(device => device.IsLocal
            && (device.Adapter is { } gpu ? gpu.Index == index : index is null)) ?? Local;
    }

    /// <summary>
    /// Rewrites the verdict, every device's status and the panels together, so no part of the page
    /// disagrees with another.
    /// </summary>
    private void Restate()
    {
        var rentedWorking = _rented.Values.Count(device => device.IsReading);
        var rented = rentedWorking > 0;
        // A new stretch of rented work starts a fresh memory of devices. A stretch still going
        // keeps devices that have since stopped, so they can be reported.
        if (rented && !_sittingAtWork)
        {
            _sitting.Clear();
        }
        _sittingAtWork = rented;
        foreach (var device in _rented.Values)
        {
            if (device.IsReading && !_sitting.Contains(device))
            {
                _sitting.Add(device);
            }
        }

        var localWorking = _liveLocalJobs.Count > 0;
        var localPreparing = false;
        // Preparing means a run is in progress but neither local nor rented work has appeared yet.
        if (!localWorking && !rented)
        {
            localPreparing = _work?.IsRunInProgress == true;
        }

        var routing = localWorking || localPreparing;
        var runInProgress = _work?.IsRunInProgress == true;
        // With cards read and none found, no device is the trainer, which also leaves the working
        // list empty.
        var trainer = _cardsRead && _noCard ? null : _trainer;
        var cardsReadAndNoCard = _cardsRead && _noCard;
        var localTooSmallForTheRun = trainer is { IsTooSmallToTrain: true };

        foreach (var device in Devices)
        {
            if (device.IsLocal)
            {
                device.ShowsWorkElsewhere = rented;
                // Only the trainer carries the run, and only during local work or preparation;
                // carrying the run keeps the idle sweep from ageing it out.
                device.CarriesTheRun = routing && device == trainer;
                device.DrawsShortfall = device == trainer;
                device.Status = LocalStatus(device, trainer, localWorking, localPreparing, rented, runInProgress);
            }
        }
        foreach (var device in _rented.Values)
        {
            // A rented device carries the run exactly while it is reading.
            device.CarriesTheRun = device.IsReading;
            device.Status = RentedStatus(device, runInProgress);
        }

        // A spare card is a local card with an adapter that is large enough and is not the
        // trainer. With one present, a too-small trainer does not leave the computer unable to
        // train.
        var hasSpareGraphicsCardThatCanTrain = Devices.Any(device =>
            device is not null
            && device.IsLocal
            && device.Adapter is not null
            && !device.IsTooSmallToTrain
            && device != trainer);
        // For example: cards read, trainer too small, and a second card large enough gives false.
        // Any rented or local work, or preparation, also gives false.
        NothingHereCanTrain = !rented && !routing
            && (cardsReadAndNoCard
                || (localTooSmallForTheRun && !hasSpareGraphicsCardThatCanTrain));
        // First match wins: rented work, local work, preparing, no card, too small,
        // photograph-tool install, and otherwise nothing running.
        var verdict = rented
            ? (localWorking
                ? WithStopped(MachineCopy.RentedAndLocalAreWorking(rentedWorking))
                : WithStopped(MachineCopy.RentedAreWorking(rentedWorking)))
            : localWorking
                ? (runInProgress
                    ? MachineCopy.TrainingOn(trainer?.Adapter?.Name)
                    : "This computer is doing the work.")
                : localPreparing
                    ? "Waiting while photographs and captions are read."
                    : cardsReadAndNoCard
                        ? AfterTheSitting("This computer has no graphics card to train on.")
                        : localTooSmallForTheRun
                            ? AfterTheSitting("This card is too small to train.")
                            : _photographTools is { IsRunning: true } toolInstall
                                ? toolInstall.Live?.StatusText ?? "Installing the photograph tools."
                                : AfterTheSitting("Nothing is running.");
        Verdict = verdict;
        // Live whenever anything is under way, including the tool install. Otherwise Warn for no
        // card or a too-small trainer, and Waiting in every other case.
        VerdictMark = !rented && !localWorking && !localPreparing && _photographTools is not { IsRunning: true }
            ? (cardsReadAndNoCard || localTooSmallForTheRun
                ? MachineStatusMark.Warn
                : MachineStatusMark.Waiting)
            : MachineStatusMark.Live;
        // Raised on every call because the computed properties have no setters, and the Verdict
        // setter raises only Verdict.
        OnPropertyChanged(nameof(VerdictStatus));
        OnPropertyChanged(nameof(WorkIsRented));
        OnPropertyChanged(nameof(NothingHereCanTrain));
        OnPropertyChanged(nameof(ShowsRentAGpu));
        OnPropertyChanged(nameof(ShowsOpenTheRun));

        var working = new List<MachineDeviceViewModel>();
        // With rented work, the trainer joins the working list only while local work is also
        // running.
        if (rented)
        {
            if (localWorking && trainer is not null)
            {
                working.Add(trainer);
            }

            // The remembered rented cards stay in the working panel while they are still devices.
            working.AddRange(Devices.Where(device => !device.IsLocal && _sitting.Contains(device)));
        }
        else if (trainer is not null)
        {
            working.Add(trainer);
        }
        Sync(Working, working);
        OnPropertyChanged(nameof(ManyAtWork));

        // When rented cards do all the work, the trainer is shown on the host tile instead of in a
        // panel of its own.
        MachineDeviceViewModel? cardOnTheTile = rented && !localWorking ? trainer : null;
        Host.Read(HostStatus(rented, localWorking, localPreparing), cardOnTheTile);
        // Panels run in this order: host, drive, local cards with adapters that are neither
        // working nor on the tile, then rented devices that are not working.
        var panels = new List<object>(1) { Host };
        if (Drive is not null) panels.Add(Drive);
        panels.AddRange(Devices.Where(device => device.IsLocal && device.Adapter is not null && !working.Contains(device) && device != cardOnTheTile));
        panels.AddRange(Devices.Where(device => !device.IsLocal && !working.Contains(device)));
        Sync(Here, panels);
    }

    private void OnWorkInProgressChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it restates as well.
        if (e.PropertyName is nameof(IWorkInProgress.IsRunInProgress) or nameof(IWorkInProgress.Run)
            or nameof(IWorkInProgress.Working) or null)
        {
            Restate();
        }
    }

    private void OnPhotographToolsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => _dispatcher.Post(Restate);

    /// <summary>Reads what the computer's own cards are doing. A pass that runs past
    /// <see cref="MachineViewModel.SampleTimeout"/> reads as empty.</summary>
    private async Task SampleOnceAsync(ISystemTelemetrySampler sampler, CancellationToken token)
    {
        try
        {
            IReadOnlyList<(int Index, SystemTelemetrySample Sample)> adapters;
            // The deadline links the visit token with SampleTimeout, so either a Stop or a slow
            // sampler cancels the call.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(SampleTimeout);
                adapters = await sampler.SampleLocalAdaptersAsync(deadline.Token).ConfigureAwait(false);
            }

            // Omitted rows are filled with empty readings, so such a card shows empty instead of
            // keeping its old reading. The indices are read on the dispatcher thread when the post
            // runs.
            _dispatcher.Post(() => ApplyLocalAdapters(CompleteLocalAdapterSamples(adapters, LocalAdapterIndices())));
        }
        catch (OperationCanceledException)
        {
            // The visit token not being cancelled means the deadline fired, so the gauges are
            // emptied.
            if (!token.IsCancellationRequested)
            {
                _dispatcher.Post(() => ApplyLocalAdapters(EmptyLocalAdapterSamples()));
            }

            // Otherwise the pass was abandoned because the section stopped while it was in flight.
        }
        catch (ObjectDisposedException)
        {
            // Torn down by the same disposal.
        }
        finally
        {
            // Released on every outcome, so the next tick can start a pass.
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    private void WatchNewJobs(CancellationToken token)
    {
        WatchNewJobs(_jobs, token);

        // The worker service is asked for on every tick, so one that becomes available later is
        // picked up.
        var workerJobs = _workerJobs?.Invoke();
        if (workerJobs is not null && workerJobs != _jobs)
        {
            WatchNewJobs(workerJobs, token);
        }
    }

    private void WatchNewJobs(IJobService? jobs, CancellationToken token)
    {
        if (jobs is null)
        {
            return;
        }

        foreach (var snapshot in jobs.List())
        {
            // Only pending or running jobs are followed; finished jobs in the list are skipped on
            // each tick.
            if (snapshot.State is not (JobState.Queued or JobState.Running))
            {
                continue;
            }

            lock (_watchGate)
            {
                // HashSet.Add returns false for a job already followed, so each job has one
                // watcher until its id is removed.
                if (!_watched.Add(snapshot.Id))
                {
                    continue;
                }
                _watchedBy[snapshot.Id] = token;
            }
            _ = WatchAsync(jobs, snapshot.Id, token);
        }
    }

    private async Task WatchAsync(IJobService jobs, JobId id, CancellationToken token)
    {
        try
        {
            await foreach (var progress in jobs.WatchProgress(id, token).ConfigureAwait(false))
            {
                var snapshot = progress;
                // Each sample is posted to the dispatcher in the order it arrived.
                _dispatcher.Post(() => Apply(id, snapshot));
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (_watchGate)
            {
                // A watcher whose job a later visit already follows leaves the id and the job's
                // ending to that newer watcher.
                if (!_watchedBy.TryGetValue(id, out var owner) || owner == token)
                {
                    // Ended is posted whenever the section token is live, including when only this
                    // visit was stopped, so a Stop still silences the rented device.
                    if (!_token.IsCancellationRequested)
                    {
                        _dispatcher.Post(() => Ended(id));
                    }
                    // Removing the id lets a later tick follow the same job again if it is still
                    // pending or running.
                    _watched.Remove(id);
                    _watchedBy.Remove(id);
                }
            }
        }
    }
}
