/*
 * Builds a voice sample for the likeness on screen, either from one read sentence recorded through
 * the microphone or from an existing recording split into per-speaker parts, then hands it to a
 * prepare job and afterwards speaks typed text through a speak job. FollowLikeness resets the
 * per-likeness state and calls Refresh, which reads the gate, the prepared voice and the spoken
 * lines from disk and picks the Mode. Every job goes through RunJobAsync, which keeps one
 * CancellationTokenSource per likeness and slot in _running and reports whether its answer still
 * belongs to the screen. One timer, alive only while a capture, the meter or playback is live,
 * posts Tick to the UI thread, which advances the take, the listening capture and the playback
 * position. Many computed properties have no backing field, so the methods that change their
 * inputs raise change notifications by hand, with NotifyFoot covering the action bar.
 */
using System.Collections.ObjectModel;
using System.IO;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections;
using DradeDor.Sections.Consent;
using Calletec.Core.Licensing;
using Calletec.Core.Speech;
using Calletec.Infrastructure.Jobs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Sections.Library.Voice;

/// <summary>Voice's one screen. The likeness is followed through
/// <see cref="IFollowsLikeness"/>, so switching likenesses carries the screen.</summary>
public sealed partial class VoiceViewModel : ObservableObject, IFollowsLikeness, IDisposable
{
    /// <summary>The loudest a take may peak and still count as no speech.</summary>
    public const double SilencePeak = 0.02;

    /// <summary>How many bars of the wave are drawn per second of a take.</summary>
    public const int BarsPerSecond = 10;

    /// <summary>The meter refreshes this often — twenty times a second, which is a
    /// bar moving rather than a number flashing.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>Listening to what this computer plays stops by itself after this long.</summary>
    public static readonly TimeSpan LongestListen = TimeSpan.FromSeconds(RecordingAnalysis.MaxRecordingSeconds);

    /// <summary>
    /// Compared case-insensitively in ChooseAFileAsync: a picked file with one of these extensions
    /// is labelled a video and anything else an audio file, which changes only the wording of
    /// SourceWhat.
    /// </summary>
    private static readonly string[] VideoExtensions = [".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".wmv"];

    private readonly IVoiceAvailability _availability;
    private readonly IVoiceJobs _jobs;
    private readonly IMicrophone _microphone;
    private readonly ISoundPlayer _player;
    private readonly IListen _listen;
    private readonly IVoiceFiles _files;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Maps a likeness id to its folder; the prepared voice, the recording folder and the spoken
    /// lines are all located through the folder it returns.
    /// </summary>
    private readonly Func<string, string> _voiceDirectory;
    /// <summary>
    /// Optional; when null the screen only knows about prepares it started itself, because
    /// PrepareRuns then has only _running to go by and no Changed events ever arrive.
    /// </summary>
    private readonly LikenessVoiceStates? _states;
    /// <summary>
    /// Not readonly because AttachSettings may fill it later when the constructor was given none.
    /// </summary>
    private Action? _openFeatures;
    // Alive only while something is moving, so an idle screen has nothing running behind its back.
    private ITimer? _ticker;
    /// <summary>
    /// Checked by Tick, the device and state handlers and RunJobAsync's Current, so callbacks
    /// already queued on the dispatcher do nothing once Dispose has run.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// One cancellation source per (likeness id, slot), so a prepare on one likeness and a prepare
    /// on another can both be live; a new run for the same key overwrites the entry, and the older
    /// run's finally only removes it if the source there is still its own.
    /// </summary>
    private readonly Dictionary<(string, JobSlot), CancellationTokenSource> _running = new();
    /// <summary>
    /// Increases every time FollowLikeness moves to a different likeness; RunJobAsync records it so
    /// a Read started before a switch is treated as stale even after switching back.
    /// </summary>
    private int _screenTurn;
    /// <summary>
    /// The last voice state read for the likeness on screen, compared in OnVoiceStatesChanged to
    /// tell whether an event actually changed anything for it.
    /// </summary>
    private LikenessPartState? _seenVoiceState;

    /// <summary>
    /// Checks and stores every required service, then subscribes to three events that Dispose
    /// unsubscribes from again, so any subscription added here needs a matching removal there.
    /// </summary>
    public VoiceViewModel(
        IVoiceAvailability availability,
        IVoiceJobs jobs,
        IMicrophone microphone,
        ISoundPlayer player,
        IListen listen,
        IVoiceFiles files,
        IUiDispatcher dispatcher,
        Func<string, string> voiceDirectory,
        LikenessVoiceStates? states = null,
        (double shortest, double longest)? range = null,
        Action? openFeatures = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(microphone);
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(listen);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(voiceDirectory);
        _availability = availability;
        _jobs = jobs;
        _microphone = microphone;
        _player = player;
        _listen = listen;
        _files = files;
        _dispatcher = dispatcher;
        _voiceDirectory = voiceDirectory;
        _states = states;
        _openFeatures = openFeatures;
        _clock = clock ?? TimeProvider.System;
        // With no range given the sample must be 9 to 14 seconds, which also puts ScaleEnd, where
        // recording stops, at 16.
        var scale = range ?? (9d, 14d);
        Shortest = scale.shortest;
        Longest = scale.longest;
        // The sentence index starts at VoiceSentences.First and is only moved by AnotherSentence.
        _sentence = VoiceSentences.First;
        // OnDevicesChanged and OnPlayerEnded both hop to the dispatcher before touching screen
        // state, since these events need not arrive on the UI thread.
        _microphone.DevicesChanged += OnDevicesChanged;
        if (_states is not null) _states.Changed += OnVoiceStatesChanged;
        _player.Ended += OnPlayerEnded;
    }

    // ----- the screen's states ----------------------------------------------

    /// <summary>The shortest take a sample may be, for the scale under the meter.</summary>
    public double Shortest { get; }

    /// <summary>The longest take a sample may be — the end of the scale.</summary>
    public double Longest { get; }

    /// <summary>The scale runs a little past <see cref="Longest"/>, so the long end of the
    /// tape is drawn rather than cut off at its own line. Recording stops here.</summary>
    public double ScaleEnd => Longest + 2;

    public bool IsMessage => Mode == VoiceMode.Message;
    public bool IsSample => Mode == VoiceMode.Sample;
    /// <summary>
    /// The speak area is visible in both Speak and Spoken modes, whereas CanSpeak requires Mode to
    /// be exactly Speak.
    /// </summary>
    public bool IsSpeakArea => Mode is VoiceMode.Speak or VoiceMode.Spoken;

    /// <summary>The prepare side is working on this likeness; <see cref="StateWord"/> says so
    /// in words.</summary>
    public bool IsPreparing => Mode == VoiceMode.Preparing;

    /// <summary>The prepare side's state, in words, on every mode but the message —
    /// <c>Not started</c>, <c>Preparing</c> or <c>Ready</c>.</summary>
    public bool ShowsState => !IsMessage;
    /// <summary>
    /// Preparing wins over a prepared voice: a likeness that already has a sample and is being
    /// prepared again reads Preparing, and otherwise the word depends only on whether
    /// PreparedVoice.Read found a sample.
    /// </summary>
    public string StateWord => Mode == VoiceMode.Preparing ? "Preparing"
        : Prepared is null ? "Not started" : "Ready";

    /// <summary>One flag per state, so the view asks for the state it is dressing rather than
    /// comparing words it has no business owning.</summary>
    public bool StateIsNotStarted => ShowsState && StateWord == "Not started";
    public bool StateIsPreparing => ShowsState && StateWord == "Preparing";
    public bool StateIsReady => ShowsState && StateWord == "Ready";

    /// <summary>Whether there is a prepared sample for this likeness.</summary>
    public bool HasPreparedVoice => Prepared is not null;

    /// <summary>Whether an error is shown. Set from <see cref="ErrorMessage"/>, so a failed
    /// prepare, a failed speak, a refusal and a read failure all land in the one place.</summary>
    public bool ShowsError => ErrorMessage is not null;

    /// <summary>
    /// Decides which half of Sample mode is visible; SwitchIndex mirrors it for the two-way control
    /// and OnWayChanged re-raises the action bar.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReadASentence), nameof(IsUseARecording), nameof(SwitchIndex))]
    private VoiceSampleWay _way;

    /// <summary>
    /// What PreparedVoice.Read found in the voice folder on the last Refresh, or null when there is
    /// no sample; Refresh uses it to choose between Speak and Sample.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SampleLine), nameof(HasPreparedVoice), nameof(ShowsKeepCurrentVoice))]
    private PreparedVoice? _prepared;

    /// <summary>
    /// Set by ChangeTheSample and cleared by a finished prepare, KeepTheCurrentVoice or a move to
    /// another likeness; while it is true Refresh keeps a prepared likeness in Sample mode instead
    /// of jumping to Speak.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsKeepCurrentVoice))]
    private bool _changingSample;

    /// <summary>
    /// Set from a running prepare's progress; true swaps the job bar to the waiting-for-the-scene
    /// wording.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(JobBarTitle), nameof(JobBarMessage))]
    private bool _jobWaiting;

    /// <summary>
    /// Seconds the prepare expects to remain, taken from its progress; JobBarMessage turns it into
    /// whole minutes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(JobBarMessage))]
    private int? _jobEtaSeconds;

    [ObservableProperty]
    private string? _errorTitle;

    /// <summary>
    /// Only ClearError sets this back to null, and ShowsError follows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsError))]
    private string? _errorMessage;

    // ----- the message state -------------------------------------------------

    [ObservableProperty]
    private string _likenessId = string.Empty;

    /// <summary>Names this likeness in what the screen says about it, which is nearly all of it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GateTitle), nameof(GateMessage))]
    private string _likenessName = string.Empty;

    /// <summary>
    /// The screen's top-level state, set by Refresh, PrepareAsync, ReadRecordingAsync, ShowTimeline
    /// and ChangeTheSample; every derived flag in the list reads it, and a change also re-evaluates
    /// whether Speak can run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsMessage), nameof(IsSample), nameof(IsSpeakArea), nameof(IsPreparing),
        nameof(StateWord), nameof(ShowsState), nameof(StateIsNotStarted), nameof(StateIsPreparing), nameof(StateIsReady),
        nameof(ShowsKeepCurrentVoice)), NotifyCanExecuteChangedFor(nameof(SpeakCommand))]
    private VoiceMode _mode = VoiceMode.Sample;

    /// <summary>
    /// Starts Open so a screen that has not followed any likeness yet shows no message; Refresh
    /// replaces it on every call once an id is set.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(GateTitle), nameof(GateMessage), nameof(GateSeverity), nameof(ShowsOpenFeatures))]
    private VoiceGateReading _gate = new(VoiceGate.Open, null);

    /// <summary>
    /// These properties embed the likeness name but are not tied to the field by the attribute, so
    /// the name change raises them here; a new property that reads LikenessName has to be added
    /// here or to the attribute.
    /// </summary>
    partial void OnLikenessNameChanged(string value)
    {
        OnPropertyChanged(nameof(SampleLine));
        OnPropertyChanged(nameof(SpokenEmpty));
        OnPropertyChanged(nameof(JobBarTitle));
        OnPropertyChanged(nameof(JobBarMessage));
        OnPropertyChanged(nameof(Question));
        OnPropertyChanged(nameof(ChooseFirst));
        OnPropertyChanged(nameof(NoMicrophoneMessage));
    }

    /// <summary>
    /// Mode and Way both feed the action bar flags, so a change to either re-raises the whole
    /// footer.
    /// </summary>
    partial void OnModeChanged(VoiceMode value) => NotifyFoot();

    partial void OnWayChanged(VoiceSampleWay value) => NotifyFoot();

    /// <summary>When the gate is something Features can fix, opens Features on the page that
    /// can.</summary>
    [RelayCommand]
    private void OpenFeatures() => _openFeatures?.Invoke();

    /// <summary>Opens Features through the settings surface when no other way was given.</summary>
    internal void AttachSettings(ISettingsSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // The ??= keeps an action given to the constructor; the surface is used only when none was
        // given, and a second call keeps the first surface.
        _openFeatures ??= surface.Show;
    }

    /// <summary>What the message says about the gate, or <c>null</c> when Voice is open.</summary>
    public string? GateTitle => Gate.Gate switch
    {
        VoiceGate.NoConsent => VoiceCopy.NoConsentTitle(LikenessName),
        VoiceGate.NotOpen => VoiceCopy.NotOpenTitle(LikenessName),
        VoiceGate.Off => "Voice is turned off.",
        VoiceGate.FilesMissing => "Voice's models are not all here yet.",
        VoiceGate.NoPass => "Your pass does not include Voice.",
        VoiceGate.NoGpu => "This computer's graphics card cannot run Voice.",
        _ => null,
    };

    /// <summary>
    /// NoPass has no message of its own and falls to null together with Open; NotOpen shows the
    /// refusal text carried by the reading itself.
    /// </summary>
    public string? GateMessage => Gate.Gate switch
    {
        VoiceGate.NoConsent => VoiceCopy.NoConsentMessage(LikenessName),
        VoiceGate.NotOpen => Gate.Refusal,
        VoiceGate.Off => "Its models are not on this computer yet. Turn Voice on in Settings, under Features, and Calletec downloads them.",
        VoiceGate.FilesMissing => "Settings, under Features, shows how far they are.",
        VoiceGate.NoGpu => "Voice needs about 6 GB on the graphics card.",
        _ => null,
    };

    /// <summary>Caution when this computer cannot run Voice, information for the rest.</summary>
    public MessageSeverity GateSeverity => Gate.Gate == VoiceGate.NoGpu
        ? MessageSeverity.Caution : MessageSeverity.Information;

    /// <summary>
    /// Only the two gates that Features can change offer the button; it calls OpenFeatures, which
    /// does nothing if no action was ever attached.
    /// </summary>
    public bool ShowsOpenFeatures => Gate.Gate is VoiceGate.Off or VoiceGate.FilesMissing;

    /// <summary>
    /// The same id keeps all work in progress and only re-reads from disk; a different id stops
    /// captures and playback, cancels this screen's Read of the old likeness, clears the take, the
    /// recording and the text, and rebuilds the job bar for the new one. Prepare and Speak jobs of
    /// the old likeness keep running under their own keys.
    /// </summary>
    public void FollowLikeness(string likenessId, string name)
    {
        ArgumentNullException.ThrowIfNull(likenessId);
        var changed = !string.Equals(likenessId, LikenessId, StringComparison.Ordinal);
        // The name is updated even when the id is unchanged, so a renamed likeness re-words every
        // message without a reset.
        LikenessName = name ?? string.Empty;
        if (!changed)
        {
            // The same likeness again: nothing to reset, only what is on disk to read again.
            // A job running on this likeness is not the screen's business to cancel.
            Refresh();
            return;
        }
        // Bumped first, so any Read answer arriving from now on is compared against the new turn.
        _screenTurn++;
        CloseCaptures();
        _player.Halt();
        // Cancel looks the key up by the current LikenessId, so it has to run before LikenessId
        // changes below; afterwards it would reach the new likeness's Read instead.
        Cancel(JobSlot.Read);
        LikenessId = likenessId;
        // A decision about a sample belongs to the likeness it was about, not the screen.
        ChangingSample = false;
        // The text, the take and the recording came from the likeness that left.
        Text = string.Empty;
        ClearError();
        ResetTake();
        ResetRecording();
        // The job bar is about a job on the likeness it was put there for. Whether THIS
        // likeness is speaking is read from the jobs that are running.
        JobWaiting = false;
        JobEtaSeconds = null;
        // Coming back to a likeness whose Speak is still running shows its pending row again;
        // Speak's Current check compares only the likeness id, so that job's later progress and
        // result land on this screen.
        LineInFlight = _running.ContainsKey((likenessId, JobSlot.Speak));
        LineWaiting = false;
        LineProgress = default;
        // Stored so the next Changed event is compared against this likeness's state, not the one
        // that left.
        _seenVoiceState = _states?.StateOf(likenessId);
        Refresh();
        // Whether Cancel can run depends on _running and LikenessId, neither of which raises the
        // command's can-execute by itself.
        CancelJobCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Re-reads the gate and the sample — which the job that just stopped may have
    /// written.</summary>
    public void Refresh()
    {
        // Before any likeness is followed the id is empty and nothing is read.
        if (LikenessId.Length == 0) return;
        Gate = _availability.Read(LikenessId);
        if (Gate.Gate != VoiceGate.Open)
        {
            // Nothing may be recorded while the gate is shut, so a capture left open would
            // otherwise still hold the microphone behind the message.
            CloseCaptures();
            Mode = VoiceMode.Message;
            return;
        }
        // Read from disk on every refresh, which picks up a voice written by a prepare that
        // finished while another likeness was on screen.
        Prepared = PreparedVoice.Read(VoiceDirectory);
        ReadSpoken();
        // The order of these checks matters: a running prepare shows Preparing even when an older
        // sample exists, then a sample shows Speak unless it is being changed, and everything else
        // lands in Sample, where EnterSample opens the microphone meter.
        if (PrepareRuns(LikenessId)) Mode = VoiceMode.Preparing;
        // A likeness that is already prepared shows Speak directly; changing the sample is
        // the person's own turn back.
        else if (Prepared is not null && !ChangingSample) Mode = VoiceMode.Speak;
        else { Mode = VoiceMode.Sample; EnterSample(); }
        // Mode may not have changed and so raised nothing, yet the caption, the sample line and
        // Speak's can-execute all depend on what was just read.
        RefreshSpeak();
    }

    /// <summary>
    /// Evaluated on each use, so it names the folder of whichever likeness is on screen at that
    /// moment; code that needs one likeness's folder across an await, as RunJobAsync does, calls
    /// _voiceDirectory with the saved id instead.
    /// </summary>
    private string VoiceDirectory => _voiceDirectory(LikenessId);

    /// <summary>Whether the prepare side is working on the likeness named — a prepare this
    /// screen started, or one the likeness's voice state says is training.</summary>
    private bool PrepareRuns(string likenessId)
    {
        // A prepare this screen started counts at once, before _states reports Training; without
        // _states only these count.
        if (_running.ContainsKey((likenessId, JobSlot.Prepare))) return true;
        var state = _states?.StateOf(likenessId);
        return state == LikenessPartState.Training;
    }

    private void Cancel(JobSlot slot)
    {
        // Only signals the source; the entry leaves _running, and the stop button updates, when
        // RunJobAsync's finally runs after the job returns.
        if (_running.TryGetValue((LikenessId, slot), out var source)) source.Cancel();
    }

    /// <summary>The job says when it expects to be done, which the bar shows in minutes.</summary>
    public string JobBarTitle => JobWaiting
        ? "Waiting for the scene to finish"
        : VoiceCopy.PreparingTitle(LikenessName);
    /// <summary>
    /// The ETA becomes minutes rounded up: 125 seconds gives ceil(2.08) = 3, 30 seconds gives 1,
    /// and no ETA passes null.
    /// </summary>
    public string JobBarMessage => JobWaiting
        ? VoiceCopy.WaitingForSceneMessage(LikenessName, null, "Preparing")
        : VoiceCopy.PreparingMessage(JobEtaSeconds is { } eta ? (int)Math.Ceiling(eta / 60d) : null);

    /// <summary>
    /// One button serves two slots, the prepare while Preparing and the Read otherwise; its
    /// can-execute is a plain property and is only re-evaluated where NotifyCanExecuteChanged is
    /// called explicitly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelJob))]
    private void CancelJob() => Cancel(IsPreparing ? JobSlot.Prepare : JobSlot.Read);
    /// <summary>Whether there is a job whose stop button this screen is showing — the prepare
    /// while preparing, otherwise the reading of a recording. Speak has its own stop.</summary>
    public bool CanCancelJob => _running.ContainsKey((LikenessId, IsPreparing ? JobSlot.Prepare : JobSlot.Read));

    /// <summary>Runs one job for the likeness on screen, one per slot, and says whether its
    /// answer still belongs to the screen.</summary>
    private async Task<(VoiceJobResult Result, bool Current)> RunJobAsync(
        JobRequest request, JobSlot slot,
        Action<VoiceJobUpdate> onUpdate)
    {
        // The prepare flag also tells _states which kind of job started and ended.
        var prepare = slot == JobSlot.Prepare;
        var key = (LikenessId, slot);
        // A fresh source per run, stored under the key before the job starts so CancelJob can
        // reach it at once; the finally disposes it.
        var cancel = new CancellationTokenSource();
        // Overwrites any earlier source for the same likeness and slot; the earlier run then finds
        // a different source in its finally and reports itself superseded.
        _running[key] = cancel;
        CancelJobCommand.NotifyCanExecuteChanged();
        _states?.JobStarted(LikenessId, prepare);
        // A Read's answer belongs to the likeness that asked, not the one the screen shows by
        // the time it lands. _screenTurn covers what LikenessId cannot: changing back to the
        // likeness the job left is a name that matches again.
        var likeness = LikenessId;
        var turn = _screenTurn;
        // Evaluated each time it is called, not once: a progress tick checks it when it arrives,
        // and the answer is checked after the await. Prepare and Speak belong to the screen
        // whenever the same likeness is shown; a Read also needs the screen turn unchanged, so
        // leaving and coming back discards it.
        bool Current() => !_disposed
            && string.Equals(LikenessId, likeness, StringComparison.Ordinal)
            && (slot != JobSlot.Read || turn == _screenTurn);
        bool superseded = false;
        VoiceJobResult result;
        try
        {
            // Progress goes through UiProgress, so the filter below and onUpdate run on the UI
            // thread; awaiting with ConfigureAwait(true) keeps the rest of this method there as
            // well.
            result = await _jobs.RunAsync(request, new UiProgress(_dispatcher, update =>
            {
                // A progress tick still in the dispatcher's queue when the switch happened must
                // not land on the bar this screen is now showing.
                if (!Current() || !_running.TryGetValue(key, out var current) || !ReferenceEquals(current, cancel)) return;
                onUpdate(update);
            }), cancel.Token).ConfigureAwait(true);
        }
        catch (EntitlementRefusedException ex)
        {
            // A refusal becomes a failed, not cancelled, result with Refused set, so ShowJobError
            // replaces the caller's title with the pass wording.
            result = new VoiceJobResult(false, false, ex.Message) { Refused = true };
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
        {
            // Only these four exception types become a failed result; any other exception leaves
            // this method after the finally has run.
            result = new VoiceJobResult(false, false, ex.Message);
        }
        finally
        {
            // The entry is removed only when it is still this run's source; a newer run of the
            // same key keeps its entry and this one is marked superseded.
            if (_running.TryGetValue(key, out var current))
            {
                if (ReferenceEquals(current, cancel))
                {
                    _running.Remove(key);
                    CancelJobCommand.NotifyCanExecuteChanged();
                }
                else
                {
                    // Another job of the same slot has started on this likeness meanwhile.
                    superseded = true;
                }
            }
            // Whether a prepare left its voice behind is read from this likeness's folder, not
            // the screen's: the job may finish while another likeness is on screen.
            var written = prepare && File.Exists(Path.Combine(_voiceDirectory(likeness), "voice.json"));
            _states?.JobEnded(likeness, prepare, written);
            // Disposed here whichever branch ran, which is why a superseded run never removes the
            // newer entry that now holds a different, live source.
            cancel.Dispose();
        }
        // Example: a prepare starts on A, the person moves to B and back to A, and the prepare
        // ends: not superseded and the same id, so the answer is current and PrepareAsync
        // refreshes A; a Read in the same sequence is not current because the screen turn moved
        // twice.
        return (result, !superseded && Current());
    }

    /// <summary>A job request for the likeness on screen, with the parameters given.</summary>
    private JobRequest Request(string kind, params (string Key, string Value)[] parameters)
    {
        // Every request carries the likeness id as it is when the request is built; the given
        // parameters are added after it, so a parameter with that same key would replace it.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["picturedConsentLikenessId"] = LikenessId,
        };
        foreach (var (key, value) in parameters) values[key] = value;
        return new JobRequest(kind) { Parameters = values };
    }

    /// <summary>Prepares the one sample — from a read sentence or from a recording's parts —
    /// for the likeness on screen.</summary>
    private async Task PrepareAsync(JobRequest request)
    {
        // A second prepare of the same likeness does not start; the screen only shows the
        // state it is in.
        if (PrepareRuns(LikenessId)) { Refresh(); return; }
        // Errors and captures are cleared before the job, so the microphone and any listening
        // capture are released while the prepare runs.
        ClearError();
        CloseCaptures();
        // Set by hand because Refresh shows Preparing only once the job is in _running, which
        // happens inside RunJobAsync.
        Mode = VoiceMode.Preparing;
        JobWaiting = false;
        JobEtaSeconds = null;
        RefreshSpeak();
        // The progress updates drive the job bar's waiting wording and its ETA.
        var (result, current) = await RunJobAsync(request, JobSlot.Prepare, update =>
        {
            JobWaiting = update.Waiting;
            JobEtaSeconds = update.EtaSeconds;
        }).ConfigureAwait(true);
        if (!current) return; // another likeness's screen: what its own refresh reads will show
        // Cleared only for a current answer; for a stale one, the next Refresh of that likeness
        // decides its Mode from the state instead.
        JobWaiting = false;
        if (result.Done)
        {
            // A finished prepare answers a changed sample, whichever way it was opened.
            ChangingSample = false;
            Refresh();
            return;
        }
        // Refresh runs first so Mode reflects whatever the failed or cancelled job left on disk;
        // the error is shown on top of that, and a cancel shows nothing.
        Refresh();
        if (!result.Cancelled) ShowJobError("The voice was not prepared.", result);
    }

    /// <summary>Shows what a failed or refused job reported.</summary>
    private void ShowJobError(string title, VoiceJobResult result) =>
        ShowError(result.Refused ? "Your pass does not include Voice." : title, result.Error);

    private void ShowError(string title, string? message)
    {
        ErrorTitle = title;
        // A null message from a job becomes an empty string, so ShowsError, which tests for null,
        // still turns on for an error that has only a title.
        ErrorMessage = message ?? string.Empty;
    }

    private void ClearError()
    {
        ErrorTitle = null;
        ErrorMessage = null;
    }

    // ----- the meter's clock -------------------------------------------------

    // The timer runs only while something moves: a capture, the meter or playback.
    private void StartTicking()
    {
        // The ??= keeps one timer however many things start moving. The callback runs on a timer
        // thread and only posts Tick, so all state changes happen on the UI thread; it first fires
        // after 50 ms and then every 50 ms.
        _ticker ??= _clock.CreateTimer(
            _ => _dispatcher.Post(Tick), null, TickInterval, TickInterval);
    }
    private void StopTicking()
    {
        // Run after every tick and after a capture or playback stops; the timer is disposed only
        // when none of the four things it drives is still live, and the next StartTicking makes a
        // new one.
        if (_listening is null && _recording is null && _meter is null && !_player.IsPlaying)
        {
            _ticker?.Dispose();
            _ticker = null;
        }
    }

    /// <summary>
    /// Order within a tick: the take first, which may call Stop at the scale end, then listening,
    /// then the playback position, then StopTicking decides whether anything is left to drive.
    /// </summary>
    internal void Tick()
    {
        if (_disposed) return;
        TickTake();
        TickListening();
        TickPlaying();
        StopTicking();
    }

    /// <summary>
    /// The device event may come from another thread, so the check and EnterSample run through the
    /// dispatcher. Ready is included so the shown microphone name is read again and an unplugged
    /// microphone turns the screen to NoMicrophone; an existing meter is kept.
    /// </summary>
    private void OnDevicesChanged(object? sender, EventArgs e)
        => _dispatcher.Post(() =>
        {
            // Plugging a microphone in while the screen says "plug one in" moves the screen
            // forward. A capture already running or a finished take is not overwritten.
            if (!_disposed && IsSample && Way == VoiceSampleWay.ReadASentence
                && TakeState is TakeState.NoMicrophone or TakeState.Ready)
                EnterSample();
        });

    // ----- a finished job's files changing what the meter reads -------------

    private void OnVoiceStatesChanged(object? sender, EventArgs e)
    {
        // Reads the state of whichever likeness is on screen; without _states this handler is
        // never attached.
        var seen = _states?.StateOf(LikenessId);
        // A job may have started or ended while the screen was away on another likeness,
        // so the likeness's own voice state is what says whether it flipped.
        var flipped = seen != _seenVoiceState;
        _seenVoiceState = seen;
        // An event that leaves this likeness's state unchanged is ignored unless the screen shows
        // Preparing, in which case it refreshes anyway so the end of its own prepare is picked up.
        if (_disposed || (!IsPreparing && !flipped)) return;
        Refresh();
        CancelJobCommand.NotifyCanExecuteChanged();
    }

    // ----- handing the screen back ---------------------------------------------

    /// <summary>Lets go of the events and stops the captures, playback, the timer and every
    /// running job.</summary>
    public void Dispose()
    {
        // A second Dispose returns here, so the handlers are not removed twice.
        if (_disposed) return;
        _disposed = true;
        _microphone.DevicesChanged -= OnDevicesChanged;
        if (_states is not null) _states.Changed -= OnVoiceStatesChanged;
        _player.Ended -= OnPlayerEnded;
        CloseCaptures();
        _player.Halt();
        // Disposed directly rather than through StopTicking; the field is not cleared, but Tick
        // returns early once _disposed is set.
        _ticker?.Dispose();
        // A job left waiting on a wedged helper must not hold the process open: whatever the
        // helper will say is then ignored.
        foreach (var source in _running.Values.ToList()) source.Cancel();
    }

    /// <summary>
    /// Releases the meter, an unfinished sentence take and a listening capture without calling
    /// Finish, so no take is judged or read; an interrupted take returns to Ready and an
    /// interrupted listen to Sources. The timer is left for the next tick's StopTicking.
    /// </summary>
    private void CloseCaptures()
    {
        _meter?.Dispose();
        _meter = null;
        if (_recording is not null)
        {
            _recording.Dispose();
            _recording = null;
            if (TakeState == TakeState.Recording) TakeState = TakeState.Ready;
        }
        if (_listening is not null)
        {
            _listening.Dispose();
            _listening = null;
            if (RecordingStep == RecordingStep.Listening) RecordingStep = RecordingStep.Sources;
        }
    }

    /// <summary>Counted in Unicode code points, not UTF-16 units, so an emoji or a character
    /// outside the Basic Multilingual Plane costs one, not two.</summary>
    internal static int Runes(string text) => (text ?? string.Empty).EnumerateRunes().Count();

    // ----- Use a recording -------------------------------------------------------

    private ISoundCapture? _listening;
    /// <summary>
    /// The editable picture of the chosen speaker's parts, built from _analysis in ShowTimeline;
    /// rows are refreshed from it and the prepare request is built from it.
    /// </summary>
    private VoiceTimeline? _timeline;
    /// <summary>
    /// The parsed parts.json of the recording on the timeline; null until a read finishes, and
    /// cleared by ResetRecording.
    /// </summary>
    private RecordingAnalysis? _analysis;
    /// <summary>
    /// Full path of the recording as picked or listened; ShowTimeline falls back to the analysis's
    /// own recording path when it is null.
    /// </summary>
    private string? _recordingPath;
    /// <summary>
    /// What playback opens: the analysis's recording path when it names one, otherwise
    /// _recordingPath.
    /// </summary>
    private string? _playPath;

    /// <summary>
    /// Sources, then Listening while capturing or Reading while the read job runs, then Timeline;
    /// failures and ChangeRecording fall back to Sources.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsSources), nameof(IsListening), nameof(IsReading), nameof(IsTimeline), nameof(ShowsSourceLine))]
    private RecordingStep _recordingStep;

    /// <summary>
    /// Copied from the capture on every tick; ListeningClock formats it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ListeningClock))]
    private double _listeningSeconds;

    [ObservableProperty]
    private double _listeningLevel;

    /// <summary>
    /// Only wording: SourceWhat names the recording as a video, an audio file or what the computer
    /// played.
    /// </summary>
    [ObservableProperty]
    private RecordingKind _recordingKind;

    /// <summary>
    /// The speaker id picked on the timeline, or null before a choice; it splits the strip, the
    /// caption and the reasons between choosing a voice and editing its parts.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(ShowsQuestion), nameof(ShowsChooseFirst), nameof(ShowsParts), nameof(ShowsNoUsablePart),
        nameof(TimelineReason), nameof(CanUseTheseParts), nameof(StripCaption), nameof(FootReason), nameof(ShowsFootReason))]
    private string? _chosenSpeaker;

    /// <summary>
    /// A counter with no meaning of its own: NotifyParts increments it so the attribute re-raises
    /// the reasons and Use these parts' can-execute after a tick, a trim or a word edit, which
    /// change the rows rather than any property.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(TimelineReason), nameof(CanUseTheseParts), nameof(FootReason), nameof(ShowsFootReason)),
     NotifyCanExecuteChangedFor(nameof(UseThesePartsCommand))]
    private int _partsVersion;

    public ObservableCollection<VoiceChoiceViewModel> Voices { get; } = new();
    public ObservableCollection<PartViewModel> Parts { get; } = new();
    /// <summary>
    /// Marks placed as fractions of the recording's length; RebuildStrip clears and refills the
    /// whole collection after every change.
    /// </summary>
    public ObservableCollection<StripMark> Strip { get; } = new();

    /// <summary>
    /// The timeline flags read RecordingStep but are raised here rather than through the attribute.
    /// </summary>
    partial void OnRecordingStepChanged(RecordingStep value)
    {
        NotifyFoot();
        OnPropertyChanged(nameof(ShowsQuestion));
        OnPropertyChanged(nameof(ShowsChooseFirst));
        OnPropertyChanged(nameof(ShowsParts));
        OnPropertyChanged(nameof(ShowsNoUsablePart));
    }

    public bool IsSources => IsUseARecording && RecordingStep == RecordingStep.Sources;
    public bool IsListening => IsUseARecording && RecordingStep == RecordingStep.Listening;
    public bool IsReading => IsUseARecording && RecordingStep == RecordingStep.Reading;
    public bool IsTimeline => IsUseARecording && RecordingStep == RecordingStep.Timeline;

    public string ListeningClock => VoiceCopy.Clock(TimeSpan.FromSeconds(ListeningSeconds));
    public bool ShowsChooseFile => IsSample && IsSources;
    /// <summary>
    /// Shown only once a path is known and a read or the timeline is up.
    /// </summary>
    public bool ShowsSourceLine => IsUseARecording
        && RecordingStep is RecordingStep.Reading or RecordingStep.Timeline
        && _recordingPath is not null;
    public string SourceName => _recordingPath is null ? string.Empty : Path.GetFileName(_recordingPath);

    /// <summary>
    /// Before the analysis lands there is no length, so the line reads only the kind; afterwards
    /// the length from the analysis is added.
    /// </summary>
    public string SourceWhat
    {
        get
        {
            var kind = RecordingKind switch
            {
                RecordingKind.Video => "the sound of a video",
                RecordingKind.Audio => "an audio file",
                _ => "what this computer played",
            };
            return _analysis is { } analysed
                ? $", {kind}, {VoiceCopy.Length(analysed.DurationSeconds)}"
                : ", " + kind;
        }
    }

    /// <summary>Five marks along the timeline — start, quarters, end — as times. Computed
    /// from the file's own length rather than laid by eye, so they cannot lie about where
    /// they are.</summary>
    public IReadOnlyList<string> StripTimes => _analysis is { } analysed
        ? Enumerable.Range(0, 5).Select(i => VoiceCopy.Clock(
            TimeSpan.FromSeconds(analysed.DurationSeconds * i / 4)).Substring(0, 5)).ToList()
        : Array.Empty<string>();

    // ----- the timeline ----------------------------------------------------------

    /// <summary>The strip is one row per voice while a voice has not been chosen, marking
    /// its words, and one once it has.</summary>
    public int StripRows => ChosenSpeaker is null ? Math.Max(1, Voices.Count) : 1;

    public string Question => VoiceCopy.WhichVoice(LikenessName);
    /// <summary>
    /// Asked only when the recording has more than one voice; with exactly one, ShowTimeline
    /// chooses it at once.
    /// </summary>
    public bool ShowsQuestion => IsTimeline && Voices.Count > 1;
    public string ChooseFirst => VoiceCopy.ChooseFirst(LikenessName, Shortest, Longest);
    public bool ShowsChooseFirst => IsTimeline && ChosenSpeaker is null;
    public bool ShowsParts => IsTimeline && ChosenSpeaker is not null && Parts.Count > 0;

    /// <summary>
    /// With a speaker chosen the timeline shows either its parts or, when the timeline produced
    /// none, the no-usable-part line.
    /// </summary>
    public bool ShowsNoUsablePart => IsTimeline && ChosenSpeaker is not null && Parts.Count == 0;
    public string NoUsablePart => VoiceCopy.NoUsablePart(Shortest, Longest);
    /// <summary>
    /// Before a choice the caption names only the first two voices, as the upper and lower lanes; a
    /// third voice and beyond add nothing to the caption.
    /// </summary>
    public string StripCaption => ChosenSpeaker is not null
        ? $"Numbered blocks are {LikenessName}'s parts. The dashed block is unticked. The thin marks are other voices, left out. Untick a part, press Trim to move its ends a word at a time, or press a word to fix it."
        : string.Join(' ', Voices.Select((v, i) => i switch
            {
                0 => $"Upper marks are {v.Label}.",
                1 => $"Lower marks are {v.Label}.",
                _ => string.Empty,
            }).Where(s => s.Length > 0)) + " Play each voice, then choose.";

    // Which voice the sample will be made of, how much of it is ticked, or that none is.
    public string? TimelineReason => ChosenSpeaker is null
        ? VoiceCopy.ChooseVoiceReason(LikenessName)
        : Parts.Where(p => p.Included).ToList() is var kept && kept.Count > 0
            ? VoiceCopy.PartsTicked(kept.Count, Parts.Count, kept.Sum(p => p.Seconds))
            : "Tick at least one part for the voice to learn from.";

    /// <summary>
    /// Reads the rows' Included flags, which SyncParts keeps in step with the timeline; the command
    /// re-checks it whenever NotifyParts bumps PartsVersion.
    /// </summary>
    public bool CanUseTheseParts => ChosenSpeaker is not null && Parts.Any(p => p.Included);

    /// <summary>Shown on the timeline; whether it can be pressed is
    /// <see cref="CanUseTheseParts"/>.</summary>
    public bool ShowsUseTheseParts => IsSample && IsTimeline;

    /// <summary>Opens a recording from disk with the system's own dialog and reads it. The
    /// kind follows the extension, so the source line names what is analysed.</summary>
    [RelayCommand]
    private async Task ChooseAFileAsync()
    {
        // A cancelled dialog returns null and leaves the screen as it was.
        var path = await _files.PickRecordingAsync().ConfigureAwait(true);
        if (path is null) return;
        RecordingKind = VideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
            ? RecordingKind.Video : RecordingKind.Audio;
        await ReadRecordingAsync(path).ConfigureAwait(true);
    }

    /// <summary>Captures what this computer is playing into the likeness's own folder.</summary>
    [RelayCommand]
    private void Listen()
    {
        // A listen always writes to the same path in the likeness's recording folder.
        var folder = Path.Combine(VoiceDirectory, "recording");
        try
        {
            Directory.CreateDirectory(folder);
            // The capture is stored only when Start succeeds; on failure the step stays where it
            // was and an error is shown.
            _listening = _listen.Start(Path.Combine(folder, "listened.wav"));
        }
        catch (Exception ex) when (ex is SoundUnavailableException or IOException or UnauthorizedAccessException)
        {
            ShowError("The recording could not be read.", ex.Message);
            return;
        }
        ClearError();
        ListeningSeconds = 0;
        RecordingStep = RecordingStep.Listening;
        // The timer drives the level, the clock and the automatic stop at LongestListen.
        StartTicking();
        NotifyFoot();
    }

    /// <summary>
    /// Finishes the capture to get the take, always disposes it and returns to Sources; a take is
    /// read only when Finish succeeded, and a failed Finish shows an error instead.
    /// </summary>
    private void StopListening()
    {
        if (_listening is null) return;
        SoundTake? take = null;
        try { take = _listening.Finish(); }
        catch (Exception ex) when (ex is IOException or SoundUnavailableException)
        {
            ShowError("The recording could not be read.", ex.Message);
        }
        _listening.Dispose();
        _listening = null;
        RecordingStep = RecordingStep.Sources;
        NotifyFoot();
        StopTicking();
        if (take is not null)
        {
            RecordingKind = RecordingKind.Listened;
            // Not awaited, since StopListening runs from Stop and from a timer tick, both
            // synchronous; ReadRecordingAsync moves the step to Reading straight away.
            _ = ReadRecordingAsync(take.Path);
        }
    }

    /// <summary>The listen timer's tick: the level, the elapsed time, and the stop once
    /// <see cref="LongestListen"/> is reached.</summary>
    private void TickListening()
    {
        if (_listening is not { } capture) return;
        ListeningLevel = capture.Level;
        ListeningSeconds = capture.Elapsed.TotalSeconds;
        OnPropertyChanged(nameof(RecordingBarClock));
        // At 1800 seconds the listen ends as if Stop had been pressed, and the take is read.
        if (capture.Elapsed >= LongestListen) StopListening();
    }

    [RelayCommand]
    private void ChangeRecording()
    {
        // Playback of the recording is stopped before its paths are forgotten.
        _player.Halt();
        // The sample that was made from this recording still exists — it has its own file.
        ResetRecording();
        NotifyFoot();
    }

    /// <summary>Reads a recording through the voice-prepare job and lays its parts out on
    /// the timeline.</summary>
    public async Task ReadRecordingAsync(string recording)
    {
        // A blank path throws; the path is made absolute so the job and the source line see the
        // same file whatever the working directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(recording);
        _recordingPath = Path.GetFullPath(recording);
        // Way and Mode are set directly, not through ChooseWay, so a read can be started from
        // outside Sample mode too.
        Way = VoiceSampleWay.UseARecording;
        Mode = VoiceMode.Sample;
        ClearError();
        RecordingStep = RecordingStep.Reading;
        OnPropertyChanged(nameof(SourceName));
        OnPropertyChanged(nameof(SourceWhat));
        OnPropertyChanged(nameof(ShowsSourceLine));
        NotifyFoot();

        // The job writes what the recording says, and who says it, to parts.json.
        var analysisOut = Path.Combine(VoiceDirectory, "recording", "parts.json");
        // If the folder cannot be made, the read stops before any job is queued.
        try { Directory.CreateDirectory(Path.GetDirectoryName(analysisOut)!); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RecordingStep = RecordingStep.Sources;
            ShowError("The recording could not be read.", ex.Message);
            return;
        }
        // Runs in the Read slot, so CancelJob stops it and moving to another likeness cancels it;
        // its progress is ignored.
        var (result, current) = await RunJobAsync(
            Request("voice-prepare", ("recording", _recordingPath), ("analysisOut", analysisOut)),
            JobSlot.Read, _ => { }).ConfigureAwait(true);
        // A stale answer changes nothing, since the screen reset its recording when it moved on.
        if (!current) return;
        if (!result.Done)
        {
            RecordingStep = RecordingStep.Sources;
            NotifyFoot();
            if (!result.Cancelled) ShowJobError("The recording could not be read.", result);
            return;
        }

        RecordingAnalysis analysis;
        try
        {
            // parts.json is read only after a finished job; a missing, unreadable or malformed
            // file returns to Sources with a message asking to listen again.
            analysis = RecordingAnalysis.Parse(await File.ReadAllTextAsync(analysisOut).ConfigureAwait(true));
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            RecordingStep = RecordingStep.Sources;
            ShowError("The recording could not be read.",
                "Calletec could not read the parts of that recording. Listen to the recording again.");
            return;
        }
        ShowTimeline(analysis);
    }

    /// <summary>Lays a finished analysis out on the timeline, one choice per voice.</summary>
    public void ShowTimeline(RecordingAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        _analysis = analysis;
        // When the timeline is shown without ReadRecordingAsync, the path comes from the analysis.
        if (_recordingPath is null) _recordingPath = analysis.Recording;
        _playPath = string.IsNullOrWhiteSpace(analysis.Recording) ? _recordingPath : analysis.Recording;
        // A new timeline per analysis, so tick, trim and word edits of an earlier recording never
        // carry over.
        _timeline = new VoiceTimeline(analysis);
        Way = VoiceSampleWay.UseARecording;
        Mode = VoiceMode.Sample;
        Voices.Clear();
        var number = 1;
        // Voices are labelled by their order in the analysis, starting at 1, and each keeps a
        // reference back to this screen for playing and choosing.
        foreach (var speaker in analysis.Speakers) Voices.Add(new VoiceChoiceViewModel(this, speaker, VoiceCopy.VoiceLabel(number++)));
        // Cleared before the step changes, so a second analysis never shows the previous
        // recording's parts.
        ChosenSpeaker = null;
        Parts.Clear();
        RecordingStep = RecordingStep.Timeline;
        // A single voice is chosen at once, which fills Parts; RebuildStrip below runs in either
        // case, so the choosing lanes appear when there is more than one voice.
        if (Voices.Count == 1) ChooseVoice(Voices[0]);
        RebuildStrip();
        // SourceName and the others are raised again as well, since the path may have come from
        // the analysis.
        OnPropertyChanged(nameof(SourceWhat)); // Length is known now, and reads differently
        OnPropertyChanged(nameof(SourceName));
        OnPropertyChanged(nameof(ShowsSourceLine));
        OnPropertyChanged(nameof(StripTimes));
        OnPropertyChanged(nameof(StripRows));
        OnPropertyChanged(nameof(ShowsQuestion));
        OnPropertyChanged(nameof(ShowsChooseFirst));
        OnPropertyChanged(nameof(StripCaption));
        NotifyParts();
        NotifyFoot();
    }

    /// <summary>
    /// Tells the timeline which speaker to build parts for, marks only the pressed choice as chosen
    /// and replaces every row with the timeline's parts; SetIncluded and Trim later hand a row's
    /// Index back to the timeline.
    /// </summary>
    public void ChooseVoice(VoiceChoiceViewModel choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        if (_timeline is null || _analysis is null) return;
        _timeline.ChooseSpeaker(choice.Speaker.Id);
        foreach (var voice in Voices) voice.SetChosen(ReferenceEquals(voice, choice));
        Parts.Clear();
        foreach (var part in _timeline.Parts) Parts.Add(new PartViewModel(this, part, _analysis));
        // Set after the rows are filled, so the flags it raises see the new rows.
        ChosenSpeaker = choice.Speaker.Id;
        RebuildStrip();
        NotifyParts();
    }

    internal void SetIncluded(PartViewModel part, bool included)
    {
        // The edit goes to the timeline first and SyncParts then copies the timeline's view back
        // into the rows, so a row shows what the timeline holds.
        _timeline?.SetIncluded(part.Index, included);
        SyncParts();
    }

    /// <summary>Returns the new wording of the part after the trim, or <c>null</c> when the
    /// words asked for are outside the part.</summary>
    internal string? Trim(PartViewModel part, int firstWord, int lastWord)
    {
        // Rejects a range outside the part's current words or a reversed one: a part picked from
        // word 40 to 55 accepts 42 to 50 but not 38 to 50 or 50 to 42.
        if (_timeline is null || firstWord < part.PickedFirst || lastWord > part.PickedLast
            || firstWord > lastWord) return null;
        var text = _timeline.Trim(part.Index, firstWord, lastWord);
        SyncParts();
        return text;
    }

    /// <summary>Retypes one word of the original recording; see
    /// <see cref="VoiceTimeline.EditWord"/> for what the edit claims.</summary>
    internal bool EditWord(int word, string text)
    {
        // Blank text and text with a line break are refused before the timeline sees them; every
        // row is synced after an edit.
        if (_timeline is null || string.IsNullOrWhiteSpace(text)
            || text.Contains('\n', StringComparison.Ordinal)) return false;
        _timeline.EditWord(word, text);
        SyncParts();
        return true;
    }

    /// <summary>What the prepare side would receive for the parts currently kept and cut,
    /// or <c>null</c> when nothing is kept. Built from the timeline's own picture rather
    /// than the screen's, so what is shown and what is sent are the same thing.</summary>
    public VoicePrepareRequest? WhatPrepareReceives()
        => _timeline is null || !CanUseTheseParts ? null : _timeline.BuildPrepare();

    /// <summary>Hands the current parts to the prepare side as a file — file in, file out.</summary>
    [RelayCommand(CanExecute = nameof(CanUseTheseParts), AllowConcurrentExecutions = true)]
    private async Task UseThesePartsAsync()
    {
        // The request is rebuilt from the timeline at press time; AllowConcurrentExecutions keeps
        // the button enabled while this awaits, and a prepare already running for this likeness
        // makes PrepareAsync only refresh.
        var request = WhatPrepareReceives();
        if (request is null) return;
        _player.Halt();
        // Rewritten on every press; the job receives its path as the parts parameter.
        var path = Path.Combine(VoiceDirectory, "recording", "prepare.json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, request.ToJson()).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("The voice was not prepared.", ex.Message);
            return;
        }
        await PrepareAsync(Request("voice-prepare", ("parts", path))).ConfigureAwait(true);
    }

    /// <summary>Plays a voice's own part of the recording — the whole of its first part,
    /// not only what is kept, because a voice is heard before it is decided about.</summary>
    internal void PlayVoice(VoiceChoiceViewModel choice)
    {
        // Without an analysis or a play path nothing plays.
        if (_analysis is null || _playPath is null) return;
        // Prefers the first part the analysis gives the speaker; a speaker with words but no part
        // plays from its first word for up to 8 seconds, clipped at the end: a first word at 95 s
        // in a 100 s file plays 95 to 100, 5 seconds.
        var part = _analysis.Parts.FirstOrDefault(p => p.Speaker == choice.Speaker.Id)
            ?? _analysis.Words.Where(w => w.Speaker == choice.Speaker.Id)
                .Select(w => new RecordingPart(w.Speaker, 0, 0, w.Start, Math.Min(_analysis.DurationSeconds, w.Start + 8))).FirstOrDefault();
        if (part is not null)
            PlayFile(_playPath, choice, TimeSpan.FromSeconds(part.Start), TimeSpan.FromSeconds(part.End - part.Start));
    }

    /// <summary>Plays one part, from its start for its length.</summary>
    internal void PlayPart(PartViewModel part)
    {
        // Uses the row's current start and length, so a trimmed part plays as trimmed.
        if (_playPath is not null)
            PlayFile(_playPath, part, TimeSpan.FromSeconds(part.Start), TimeSpan.FromSeconds(part.Seconds));
    }

    /// <summary>Updates each row of the table from the timeline, so the bars and counts
    /// reflect what would actually be sent.</summary>
    private void SyncParts()
    {
        // Rows are updated in place by position rather than rebuilt, so bindings to each row
        // survive; only as many as both lists hold are touched.
        if (_timeline is null) return;
        var fit = _timeline.Parts;
        for (var i = 0; i < fit.Count && i < Parts.Count; i++) Parts[i].Update(fit[i]);
        RebuildStrip();
        NotifyParts();
    }

    private void NotifyParts()
    {
        // Incrementing PartsVersion is what re-raises the reasons and the command's can-execute;
        // the other flags are raised directly.
        PartsVersion++;
        OnPropertyChanged(nameof(ShowsParts));
        OnPropertyChanged(nameof(ShowsNoUsablePart));
        OnPropertyChanged(nameof(ShowsChooseFirst));
        OnPropertyChanged(nameof(StripCaption));
        OnPropertyChanged(nameof(StripRows));
    }

    /// <summary>Every recorded word as a mark on the strip — one lane per voice until the
    /// person chooses, after which the other voices' words are drawn faint and the chosen
    /// voice's parts as kept or unticked blocks.</summary>
    private void RebuildStrip()
    {
        // Rebuilt from scratch every time; a recording with no positive length leaves the strip
        // empty.
        Strip.Clear();
        if (_analysis is not { DurationSeconds: > 0 } analysis) return;
        var total = analysis.DurationSeconds;
        if (ChosenSpeaker is null)
        {
            // Before a voice is chosen every voice's words are its own lane of marks —
            // a person chooses by looking.
            for (var v = 0; v < Voices.Count; v++)
            {
                // Lane v is the voice's position in Voices. A word from 30 s to 30.1 s in a 120 s
                // file starts at 0.25 with width 0.1/120, about 0.0008, widened to the 0.002
                // minimum so it stays visible.
                var speaker = Voices[v].Speaker.Id;
                foreach (var word in analysis.Words.Where(w => w.Speaker == speaker))
                    Strip.Add(new StripMark(word.Start / total, Math.Max(0.002, (word.End - word.Start) / total), v, StripMarkKind.Mark, 0, null));
            }
            return;
        }
        // After a choice everything shares lane 0: the other speakers' words as Other marks, then
        // the chosen speaker's parts as numbered Kept or Unticked blocks that carry their row.
        foreach (var word in analysis.Words.Where(w => w.Speaker != ChosenSpeaker))
            Strip.Add(new StripMark(word.Start / total, Math.Max(0.002, (word.End - word.Start) / total), 0, StripMarkKind.Other, 0, null));
        foreach (var part in Parts)
            Strip.Add(new StripMark(part.Start / total, part.Seconds / total, 0,
                part.Included ? StripMarkKind.Kept : StripMarkKind.Unticked, part.Number, part));
    }

    /// <summary>
    /// Disposes a listening capture without finishing it and forgets the analysis, the paths, the
    /// choice and the rows; nothing on disk is removed here, so a recording file and any sample
    /// made from it stay.
    /// </summary>
    private void ResetRecording()
    {
        _listening?.Dispose();
        _listening = null;
        _timeline = null;
        _analysis = null;
        _recordingPath = null;
        _playPath = null;
        Voices.Clear();
        Parts.Clear();
        Strip.Clear();
        ChosenSpeaker = null;
        RecordingStep = RecordingStep.Sources;
        OnPropertyChanged(nameof(ShowsSourceLine));
    }

    // ----- Read a sentence -------------------------------------------------------

    private ISoundCapture? _meter;
    /// <summary>
    /// While this is not null TickTake reads level and time from it and Stop finishes it; _meter is
    /// the separate open microphone that only moves the level outside a take.
    /// </summary>
    private ISoundCapture? _recording;
    /// <summary>
    /// The last finished take, kept for playback and for UseThisSample even when it was refused;
    /// ResetTake clears it.
    /// </summary>
    private SoundTake? _take;
    /// <summary>
    /// Index into VoiceSentences.All, read by Sentence.
    /// </summary>
    private int _sentence;
    /// <summary>
    /// -1 after a too-short take, 1 after a too-long one, 0 otherwise; AnotherSentence passes it to
    /// VoiceSentences.Next and then zeroes it.
    /// </summary>
    private int _lastTakeDirection;

    /// <summary>
    /// NoMicrophone, Ready, Recording, then Refused or Passed after Stop; nearly every flag of the
    /// record area and the action bar derives from it, hence the long list.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(ShowsNoMicrophone), nameof(ShowsRecordArea), nameof(TakeWords), nameof(TakeWordsAreFaint),
        nameof(ShowsTakePassed), nameof(ShowsLevel), nameof(LevelCaption), nameof(ShowsAnotherSentence),
        nameof(IsRecording), nameof(ShowsTakePlay), nameof(ShowsTimeLabel), nameof(ShowsRefusal), nameof(TimeIsFaint),
        nameof(FootReason), nameof(ShowsFootReason), nameof(ShowsRecordPrimary), nameof(ShowsStopPrimary),
        nameof(ShowsUseThisSample), nameof(ShowsRecordAgainSecondary), nameof(ShowsRecordAgainPrimary),
        nameof(ShowsFootBar), nameof(ShowsRecordingBarLead))]
    private TakeState _takeState = TakeState.Ready;

    /// <summary>
    /// Live while recording, then set from the finished take's own length by Judge.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TakeClock), nameof(TakeWords), nameof(TakeName))]
    private double _takeSeconds;

    [ObservableProperty]
    private double _level;

    [ObservableProperty]
    private string? _refusalTitle;

    [ObservableProperty]
    private string? _refusalMessage;

    /// <summary>
    /// Grown bar by bar by TickTake while recording, then replaced whole by Judge from the saved
    /// file.
    /// </summary>
    public ObservableCollection<double> TakeBars { get; } = new();

    /// <summary>The two sides of the way switch.</summary>
    public IReadOnlyList<string> SwitchSides { get; } = ["Read a sentence", "Use a recording"];

    public string Sentence => VoiceSentences.All[_sentence];
    public bool IsReadASentence => Way == VoiceSampleWay.ReadASentence;
    public bool IsUseARecording => Way == VoiceSampleWay.UseARecording;

    /// <summary>The two-way switch's check — written this way so the control can bind to it.</summary>
    public int SwitchIndex
    {
        get => (int)Way;
        // Values other than 0 or 1, and the current way, are ignored; anything else goes through
        // ChooseWay, which refuses while a capture is live.
        set { if (value is 0 or 1 && (VoiceSampleWay)value != Way) ChooseWay((VoiceSampleWay)value); }
    }

    public bool ShowsNoMicrophone => IsReadASentence && TakeState == TakeState.NoMicrophone;
    public bool ShowsRecordArea => IsReadASentence && TakeState != TakeState.NoMicrophone;
    public bool IsRecording => TakeState == TakeState.Recording;
    public bool ShowsAnotherSentence => TakeState is TakeState.Ready or TakeState.Refused or TakeState.Passed;
    public bool ShowsTimeLabel => TakeState is TakeState.Ready or TakeState.Recording;
    /// <summary>
    /// Play appears after a refused or passed take only when a take was returned; a failed Finish
    /// leaves the take null.
    /// </summary>
    public bool ShowsTakePlay => TakeState is TakeState.Refused or TakeState.Passed && _take is not null;
    public string TakeClock => VoiceCopy.Clock(TimeSpan.FromSeconds(TakeSeconds));
    public bool TimeIsFaint => TakeState == TakeState.Ready;
    public string TakeName => VoiceCopy.TakeName(TakeSeconds, Shortest, Longest);

    /// <summary>
    /// While recording with the default 9 to 14 s range: at 6 s it says keep reading, at 11 s long
    /// enough, at 15 s too long, and TickTake stops the take at 16 s.
    /// </summary>
    public string? TakeWords => TakeState switch
    {
        TakeState.Ready => VoiceCopy.BeforeRecord(Shortest, Longest),
        TakeState.Recording => TakeSeconds < Shortest
            ? "Keep reading. Stop after the last word, inside the marked part."
            : TakeSeconds <= Longest
                ? "Long enough. Finish the sentence, then press Stop."
                : "Too long. Press Stop, then record again.",
        TakeState.Passed => VoiceCopy.TakePasses(TakeSeconds),
        _ => null,
    };

    public bool TakeWordsAreFaint => TakeState == TakeState.Ready;
    public bool ShowsTakePassed => TakeState == TakeState.Passed;
    public bool ShowsRefusal => TakeState == TakeState.Refused;
    public bool ShowsLevel => TakeState is TakeState.Ready or TakeState.Recording;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LevelCaption))]
    private string? _microphoneName;

    /// <summary>
    /// The name is empty when no microphone was found, which is also when the caption is hidden
    /// behind NoMicrophone.
    /// </summary>
    public string LevelCaption => TakeState == TakeState.Recording
        ? "Keep the level inside the dashed marks. Speak from about an arm's length away."
        : VoiceCopy.LevelBeforeRecord(MicrophoneName ?? string.Empty);

    // ----- the action bar, in state order -------------------------------------
    public bool ShowsFootBar => IsSample && (IsReadASentence
        ? TakeState is not TakeState.NoMicrophone
        : RecordingStep is RecordingStep.Listening or RecordingStep.Timeline || ShowsKeepCurrentVoice);

    /// <summary>
    /// Read a sentence explains the next step only after a passed take; Use a recording shows the
    /// timeline reason only on the timeline.
    /// </summary>
    public string? FootReason => IsReadASentence
        ? TakeState == TakeState.Passed ? PreparingReason : null
        : RecordingStep == RecordingStep.Timeline ? TimelineReason : null;
    public bool ShowsFootReason => FootReason is not null;
    public static string PreparingReason => "Calletec prepares the voice next.";

    /// <summary>
    /// The lead and the Stop button show for either capture: a sentence being recorded or the
    /// computer being listened to.
    /// </summary>
    public bool ShowsRecordingBarLead => IsReadASentence && IsRecording
        || IsUseARecording && RecordingStep == RecordingStep.Listening;
    public string RecordingBarWord => IsUseARecording ? "Listening" : "Recording";
    /// <summary>
    /// Both clocks are raised on every tick by their own side, so this shows whichever side is
    /// active.
    /// </summary>
    public string RecordingBarClock => IsUseARecording ? ListeningClock : TakeClock;
    public bool ShowsRecordPrimary => IsReadASentence && TakeState == TakeState.Ready;
    public bool ShowsStopPrimary => IsReadASentence && IsRecording
        || IsUseARecording && RecordingStep == RecordingStep.Listening;
    public bool ShowsUseThisSample => IsReadASentence && TakeState == TakeState.Passed;
    public bool ShowsRecordAgainSecondary => IsReadASentence && TakeState == TakeState.Passed;
    public bool ShowsRecordAgainPrimary => IsReadASentence && TakeState == TakeState.Refused;
    /// <summary>
    /// Offered only in Sample while changing a sample that already exists, so a likeness with no
    /// prepared voice has nothing to keep.
    /// </summary>
    public bool ShowsKeepCurrentVoice => IsSample && ChangingSample && Prepared is not null;

    public void ChooseWay(VoiceSampleWay way)
    {
        // Switching is refused during a recording or a listen so the live capture keeps its side
        // on screen; choosing the current way does nothing.
        if (Way == way || TakeState == TakeState.Recording || RecordingStep == RecordingStep.Listening) return;
        Way = way;
        ClearError();
        // Entering the sentence side opens the meter; entering the recording side disposes it.
        EnterSample();
        NotifyFoot();
    }

    [RelayCommand]
    private void UseRecordingInstead() => ChooseWay(VoiceSampleWay.UseARecording);

    [RelayCommand]
    private void AnotherSentence()
    {
        // After a take that was too short the next sentence steps up, after one too long it
        // steps down; otherwise it simply moves on.
        _sentence = VoiceSentences.Next(_sentence, _lastTakeDirection);
        _lastTakeDirection = 0;
        OnPropertyChanged(nameof(Sentence));
    }

    [RelayCommand]
    private void Stop()
    {
        // One Stop serves both sides: on Use a recording it ends listening, otherwise it finishes
        // the sentence capture.
        if (IsUseARecording) { StopListening(); return; }
        if (_recording is null) return;
        SoundTake? take;
        // A failed Finish becomes a null take, which Judge turns into the could-not-be-read
        // refusal.
        try { take = _recording.Finish(); }
        catch (Exception ex) when (ex is IOException or SoundUnavailableException or InvalidOperationException)
        { take = null; }
        _recording.Dispose();
        _recording = null;
        Judge(take);
        // The take has ended, so the timer may stop unless the meter or playback still needs it.
        StopTicking();
    }

    /// <summary>Takes the capture's own numbers — not a guess from where it was stopped —
    /// and measures them against the range. An empty room fails here too: a take that never
    /// peaks above <see cref="SilencePeak"/> has nothing to prepare from, so the screen asks
    /// to be spoken into instead of passing it.</summary>
    internal void Judge(SoundTake? take)
    {
        // Stored even for a take that will be refused, so it can still be played to hear what went
        // wrong.
        _take = take;
        if (take is null || !File.Exists(take.Path))
        {
            Refuse("The recording could not be read.", "Record again.");
            return;
        }
        TakeSeconds = take.Seconds;
        // The finished take, drawn whole: one bar per tenth of a second. If a take somehow
        // has no levels, there is nothing to draw and the bars stay as they were.
        var size = Math.Max(1, (int)Math.Round(take.Seconds * 10));
        // One bar per tenth of a second, at least one: an 11.26 s take asks for round(112.6) = 113
        // levels.
        var (_, levels) = WavShape.Read(take.Path, size);
        if (levels.Count > 0)
        {
            TakeBars.Clear();
            foreach (var level in levels) TakeBars.Add(level);
        }
        // Length is checked before silence: a silent 7 s take is called too short, not silent.
        if (take.Seconds < Shortest)
        {
            _lastTakeDirection = -1;
            Refuse("This sample is too short.", VoiceCopy.TooShortMessage(take.Seconds, Shortest, Longest));
        }
        else if (take.Seconds > Longest)
        {
            _lastTakeDirection = 1;
            Refuse("This sample is too long.", VoiceCopy.TooLongMessage(take.Seconds, Shortest, Longest));
        }
        else if (take.Peak < SilencePeak)
        {
            Refuse("Calletec heard no speech.", "Check that the level moves when you speak, then record again.");
        }
        else
        {
            RefusalTitle = null;
            RefusalMessage = null;
            // A pass clears any refusal left from an earlier take.
            TakeState = TakeState.Passed;
        }
        NotifyFoot();
    }

    private void Refuse(string title, string message)
    {
        RefusalTitle = title;
        RefusalMessage = message;
        TakeState = TakeState.Refused;
    }

    [RelayCommand]
    private void RecordAgain()
    {
        // Playback of the old take stops before it is forgotten, and ResetTake puts the state back
        // to Ready so EnterSample opens the meter again rather than keeping the old take.
        _player.Halt();
        ResetTake();
        EnterSample();
    }

    /// <summary>Hands the take to the prepare side.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task UseThisSampleAsync()
    {
        // Checked again at run time, since the command has no CanExecute and concurrent presses
        // are allowed.
        if (TakeState != TakeState.Passed || _take is null) return;
        _player.Halt();
        // The take's path goes to the prepare job as clips.
        await PrepareAsync(Request("voice-prepare", ("clips", _take.Path))).ConfigureAwait(true);
    }

    /// <summary>
    /// PlayingTake is a private marker object, so IsPlaying can tell the take apart from spoken
    /// lines and the sample.
    /// </summary>
    [RelayCommand]
    private void PlayTake() { if (_take is not null) PlayFile(_take.Path, PlayingTake); }

    [RelayCommand]
    private void ChangeTheSample()
    {
        _player.Halt();
        // Finished, abandoned or overtaken by a prepare's own finish — all three end by this
        // flag being cleared.
        ChangingSample = true;
        // Starts on Read a sentence and drops both the take and any recording, so the new sample
        // begins from nothing.
        Way = VoiceSampleWay.ReadASentence;
        ResetTake();
        ResetRecording();
        // Set before EnterSample, which does nothing outside Sample.
        Mode = VoiceMode.Sample;
        EnterSample();
        NotifyFoot();
    }

    [RelayCommand]
    private void KeepTheCurrentVoice()
    {
        // Captures are closed first, since Refresh will leave Sample mode for Speak.
        CloseCaptures();
        ChangingSample = false;
        // Keeping the sample answers the same question the other way: the prepared voice stays.
        Refresh();
    }

    /// <summary>Draws Read a sentence's screen and starts its meter — unless there is a take
    /// to show, which it keeps.</summary>
    private void EnterSample()
    {
        // Outside Sample mode nothing is opened or changed.
        if (!IsSample) return;
        if (IsUseARecording)
        {
            _meter?.Dispose();
            _meter = null;
            NotifyFoot();
            return;
        }
        if (TakeState is TakeState.Recording or TakeState.Refused or TakeState.Passed)
        {
            // A take in progress, a failed take and a finished one are what this screen is
            // for — re-entering Sample mode never discards them.
            return;
        }
        // Read afresh on every entry; null means no microphone.
        MicrophoneName = _microphone.DeviceName;
        if (MicrophoneName is null)
        {
            _meter?.Dispose();
            _meter = null;
            TakeState = TakeState.NoMicrophone;
            NotifyFoot();
            return;
        }
        TakeState = TakeState.Ready;
        if (_meter is null)
        {
            // Opening can fail even when a name was found, and that is shown as no microphone.
            try { _meter = _microphone.Open(null); StartTicking(); }
            catch (SoundUnavailableException) { TakeState = TakeState.NoMicrophone; }
        }
        NotifyFoot();
    }

    /// <summary>
    /// Disposes an unfinished capture without judging it and forgets the take and its bars; the
    /// meter is left alone.
    /// </summary>
    private void ResetTake()
    {
        _recording?.Dispose();
        _recording = null;
        _take = null;
        TakeBars.Clear();
        TakeSeconds = 0;
        RefusalTitle = null;
        RefusalMessage = null;
        TakeState = TakeState.Ready;
    }

    private void TickTake()
    {
        if (_recording is { } capture)
        {
            // The bars appended below all use this tick's level: at 2.37 s there should be 23
            // bars, and a late tick fills the gap with equal bars.
            Level = capture.Level;
            TakeSeconds = capture.Elapsed.TotalSeconds;
            // The wave grows one bar per tenth of a second, from the left, so the newest
            // speech always appears on the right.
            var wanted = (int)(TakeSeconds * 10);
            while (TakeBars.Count < wanted) TakeBars.Add(Level);
            // RecordingBarClock has no attribute link to TakeSeconds, so it is raised here.
            OnPropertyChanged(nameof(RecordingBarClock));
            // The scale's long end — an unbounded take would hold the capture open indefinitely.
            if (TakeSeconds >= ScaleEnd) Stop();
        }
        else if (_meter is { } watching)
        {
            // Outside a take only the level moves.
            Level = watching.Level;
        }
    }

    /// <summary>
    /// The footer flags read several inputs without an attribute link to each, so every method that
    /// moves the action bar calls this; a new footer flag has to be added here.
    /// </summary>
    private void NotifyFoot()
    {
        OnPropertyChanged(nameof(ShowsFootBar));
        OnPropertyChanged(nameof(FootReason));
        OnPropertyChanged(nameof(ShowsFootReason));
        OnPropertyChanged(nameof(ShowsRecordingBarLead));
        OnPropertyChanged(nameof(RecordingBarWord));
        OnPropertyChanged(nameof(RecordingBarClock));
        OnPropertyChanged(nameof(ShowsRecordPrimary));
        OnPropertyChanged(nameof(ShowsStopPrimary));
        OnPropertyChanged(nameof(ShowsUseThisSample));
        OnPropertyChanged(nameof(ShowsRecordAgainSecondary));
        OnPropertyChanged(nameof(ShowsRecordAgainPrimary));
        OnPropertyChanged(nameof(ShowsKeepCurrentVoice));
        OnPropertyChanged(nameof(ShowsNoMicrophone));
        OnPropertyChanged(nameof(ShowsRecordArea));
        OnPropertyChanged(nameof(ShowsUseTheseParts));
        OnPropertyChanged(nameof(ShowsChooseFile));
    }

    /// <summary>A limit of the scale as its label, in seconds.</summary>
    public static string ScaleLabel(double seconds) => $"{VoiceCopy.Limit(seconds)} s";
    /// <summary>
    /// With the default range these label 9 and 14 in VoiceCopy.Limit's format.
    /// </summary>
    public string ShortestLabel => ScaleLabel(Shortest);
    public string LongestLabel => ScaleLabel(Longest);

    // ----- Speak -------------------------------------------------------------

    private object? _playing;
    /// <summary>
    /// Read on the player's event thread in OnPlayerEnded as well as written here, hence the
    /// Interlocked and Volatile accesses.
    /// </summary>
    private int _plays;

    /// <summary>
    /// True from the start of a Speak until its current answer arrives, and restored by
    /// FollowLikeness from _running; while true Speak cannot run again.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(ShowsPendingRow), nameof(PendingTitle), nameof(PendingMessage), nameof(SpeakCaption), nameof(ShowsSpokenEmpty)),
     NotifyCanExecuteChangedFor(nameof(SpeakCommand))]
    private bool _lineInFlight;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PendingTitle), nameof(PendingMessage), nameof(SpeakCaption))]
    private bool _lineWaiting;

    /// <summary>
    /// Sentence n of m from the speak job's progress; (0, 0) until the first update.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PendingMessage))]
    private (int Sentence, int Sentences) _lineProgress;

    public ObservableCollection<SpokenLineViewModel> Spoken { get; } = new();

    /// <summary>
    /// Row views keyed by file path, case-insensitively, with the write time each was made for;
    /// RowFor reuses a view only while both still match.
    /// </summary>
    private readonly Dictionary<string, (DateTime Written, SpokenLineViewModel View)> _rows = new(StringComparer.OrdinalIgnoreCase);

    private object PlayingTake { get; } = new();

    /// <summary>Shows the real count — never capped at the entry.</summary>
    public string Count => VoiceCopy.Count(Runes(Text), VoiceLimits.MaxTextChars);

    /// <summary>
    /// Counted in runes: 2000 characters outside the Basic Multilingual Plane are allowed even
    /// though they are 4000 UTF-16 units.
    /// </summary>
    public bool CountIsError => Runes(Text) > VoiceLimits.MaxTextChars;

    /// <summary>What is said when the text is over the 2000-character limit.</summary>
    public static string TooMuchTextLine => VoiceCopy.TooMuchText(VoiceLimits.MaxTextChars);
    public bool ShowsTooMuchText => CountIsError;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Count), nameof(CountIsError),
             nameof(TooMuchTextLine), nameof(ShowsTooMuchText), nameof(SpeakCaption)),
     NotifyCanExecuteChangedFor(nameof(SpeakCommand))]
    private string _text = string.Empty;

    /// <summary>What Speak does, once, beneath the entry — said here rather than on the
    /// button.</summary>
    public string SpeakCaption => IsPreparing
        ? "Speak opens when the voice is ready."
        : !LineInFlight ? "Long text is spoken sentence by sentence."
        : LineWaiting ? "This line is waiting its turn."
        : "This line is being spoken.";

    /// <summary>The shortcut is named once, in the caption.</summary>
    public bool ShowsCtrlEnter => !IsPreparing;

    /// <summary>The row shown while a line is spoken — in the words of the state the work is
    /// actually in.</summary>
    public bool ShowsPendingRow => LineInFlight;
    public string PendingTitle => LineWaiting ? "Waiting for the scene to finish" : "Speaking";
    /// <summary>
    /// Before the first progress update the message is built from (0, 0).
    /// </summary>
    public string PendingMessage => LineWaiting
        ? VoiceCopy.WaitingForSceneMessage(LikenessName, null, "Speaking")
        : VoiceCopy.SpeakingMessage(LineProgress.Sentence, LineProgress.Sentences);

    /// <summary>What the spoken list says while it is empty.</summary>
    public string SpokenEmpty => VoiceCopy.NothingSpoken(LikenessName);

    /// <summary>Whether the Spoken empty line is shown — a fact the collection answers rather
    /// than the text itself, so the view neither tests a count nor repeats the wording.</summary>
    public bool ShowsSpokenEmpty => Spoken.Count == 0 && !LineInFlight;

    /// <summary>The sample's own line — what it was made from and when — or <c>null</c> when
    /// there is no sample to describe.</summary>
    public string? SampleLine => Prepared is { } p ? p.FromRecording
        ? VoiceCopy.SampleLineFromParts(LikenessName, p.Clips.Count, p.Seconds, p.PreparedAtUtc)
        : VoiceCopy.SampleLine(LikenessName, p.Seconds, p.PreparedAtUtc)
        : null;

    /// <summary>
    /// Whitespace-only text cannot be spoken; Text, Mode and LineInFlight re-check this through
    /// their attributes, and RefreshSpeak does so after a refresh.
    /// </summary>
    private bool CanSpeak() => Mode == VoiceMode.Speak && !LineInFlight
        && Text.Trim().Length > 0 && Runes(Text) <= VoiceLimits.MaxTextChars;

    /// <summary>Stops whatever is speaking, as the generate page's own Stop.</summary>
    [RelayCommand]
    private void CancelLine() => Cancel(JobSlot.Speak);

    /// <summary>Speaks what is typed: the generated file lands in the likeness's folder, is
    /// kept as a spoken line, and shown and played as a card.</summary>
    [RelayCommand(CanExecute = nameof(CanSpeak), AllowConcurrentExecutions = true)]
    private async Task SpeakAsync()
    {
        // The text is trimmed and captured before the await, so editing the entry afterwards does
        // not change what is spoken or kept.
        var line = Text.Trim();
        var at = _clock.GetUtcNow();
        // The output path comes from the likeness's folder and the screen's own clock, both taken
        // before the job starts.
        var outPath = SpokenLines.NewPath(VoiceDirectory, at);
        try { Directory.CreateDirectory(SpokenLines.Folder(VoiceDirectory)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be made stops the line before any job is queued.
            ShowError("Speaking", ex.Message);
            return;
        }
        ClearError();
        LineInFlight = true;
        LineWaiting = false;
        LineProgress = default;
        var (result, current) = await RunJobAsync(
            Request("voice-speak", ("text", line), ("outPath", outPath)), JobSlot.Speak, update =>
        {
            LineWaiting = update.Waiting;
            LineProgress = (update.Sentence, update.Sentences);
        }).ConfigureAwait(true);
        SpokenLine? line2 = null;
        // A line is kept only when the job reported done and its file exists; its length is
        // measured from the written file.
        if (result.Done && File.Exists(outPath))
        {
            line2 = new SpokenLine(outPath, line, at, WavShape.Seconds(outPath));
            // A failure to keep it is ignored, and a current answer still shows the file as a
            // card.
            try { SpokenLines.Keep(line2); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The result is kept for the likeness it was asked of, even when that is not the one
        // on screen now.
        if (!current) return;
        LineInFlight = false;
        LineWaiting = false;
        if (line2 is not null)
        {
            // RowFor reuses a view when this path was already seen with the same write time; the
            // card goes to the top of the list.
            var row = RowFor(line2);
            Spoken.Insert(0, row);
            OnPropertyChanged(nameof(ShowsSpokenEmpty));
            // Played as it lands — the screen asked for the line, and the sound is how it answers.
            row.PlayCommand.Execute(null);
        }
        else if (!result.Cancelled) ShowJobError("Speaking", result);
    }

    [RelayCommand]
    private void PlaySample()
    {
        // Plays the prepared voice's reference file, with the PreparedVoice itself as the playing
        // marker.
        if (Prepared?.Reference is { } reference) PlayFile(reference, Prepared);
    }

    // ----- the spoken lines ------------------------------------------------------

    /// <summary>Puts a line's text back in the entry — whether to speak it again is still
    /// the person's.</summary>
    internal void UseTextAgain(SpokenLineViewModel line) => Text = line.Line.Text;

    internal void Delete(SpokenLineViewModel line)
    {
        // Playback is halted first when this is the line playing; if SpokenLines.Delete reports
        // failure, the card stays.
        if (ReferenceEquals(_playing, line)) _player.Halt();
        if (!SpokenLines.Delete(line.Line)) return;
        // Its view is dropped with it, so the same path written again is a new card rather
        // than the old one revived.
        _rows.Remove(line.Line.Path);
        Spoken.Remove(line);
        OnPropertyChanged(nameof(ShowsSpokenEmpty));
    }

    /// <summary>The suggested name is the likeness's name, then the file's own name, so two
    /// copies saved from different likenesses do not suggest the same place.</summary>
    internal Task SaveCopyAsync(SpokenLineViewModel line)
        => _files.SaveCopyAsync(line.Line.Path, VoiceCopy.Capitalised(LikenessName) + " - " + Path.GetFileName(line.Line.Path));

    internal void ShowFile(SpokenLineViewModel line) => _files.ShowInFolder(line.Line.Path);

    internal void TogglePlay(SpokenLineViewModel line)
    {
        // Pressing the line that is playing stops it; pressing another starts it, replacing
        // whatever was playing.
        if (ReferenceEquals(_playing, line)) _player.Halt();
        else PlayFile(line.Line.Path, line);
    }

    internal bool IsPlaying(object what) => ReferenceEquals(_playing, what);

    private void PlayFile(string path, object what, TimeSpan start = default, TimeSpan? length = null)
    {
        // With no output to play on, an error is shown and the current marker is left unchanged.
        if (!_player.CanPlay)
        {
            ShowError("Calletec could not play this.",
                "This computer has no sound output to play on, or Windows' sound did not answer. Check your speakers or headphones, then try again.");
            return;
        }
        var previous = _playing;
        // A file can pass the existence check and still fail to decode, so what is playing
        // changes only once the player has accepted it.
        try { _player.Play(path, start, length); }
        catch (SoundUnavailableException ex)
        {
            ShowError("The recording could not be read.", ex.Message);
            return;
        }
        // The marker moves only after the player accepted the file; PlayingChanged is then raised
        // for the old and the new line, and the timer starts so the position can follow.
        _playing = what;
        // Counted so an end raised for an earlier playback is not taken for this one's.
        Interlocked.Increment(ref _plays);
        (previous as SpokenLineViewModel)?.PlayingChanged();
        (what as SpokenLineViewModel)?.PlayingChanged();
        StartTicking();
    }

    private void OnPlayerEnded(object? sender, EventArgs e)
    {
        // An end counts only if no other playback has started since: the count is read on the
        // event's own thread, before the hop to the UI thread.
        var ended = Interlocked.CompareExchange(ref _plays, 0, 0);
        // Example: A starts (count 1) and its end reads 1; if B starts before the post runs the
        // count is 2 and the end is dropped. An end read after B started carries 2, and then the
        // IsPlaying check keeps B marked as playing.
        _dispatcher.Post(() =>
        {
            if (ended != Volatile.Read(in _plays) || _player.IsPlaying) return;
            var previous = _playing;
            _playing = null;
            (previous as SpokenLineViewModel)?.PlayingChanged();
        });
    }

    private void TickPlaying()
    {
        // Only spoken lines show a position; the take, the sample, a voice and a part play without
        // one.
        if (_playing is SpokenLineViewModel { } line) line.Position = _player.Position;
    }

    /// <summary>
    /// Rebuilds the list from the folder on every Refresh, reusing views through RowFor; afterwards
    /// the cache holds only the paths found this time.
    /// </summary>
    private void ReadSpoken()
    {
        Spoken.Clear();
        // Case-insensitive, like the cache it prunes.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in SpokenLines.Read(VoiceDirectory))
        {
            seen.Add(line.Path);
            Spoken.Add(RowFor(line));
        }
        // A card whose file went away — moved, or deleted by hand — is dropped.
        foreach (var path in _rows.Keys.Where(path => !seen.Contains(path)).ToList()) _rows.Remove(path);
        OnPropertyChanged(nameof(ShowsSpokenEmpty));
        OnPropertyChanged(nameof(SpokenEmpty));
    }

    /// <summary>The same file, the same view — never a new one per looking, so the number of
    /// views does not grow with the number of folder scans. A rewritten file is a different
    /// file.</summary>
    private SpokenLineViewModel RowFor(SpokenLine line)
    {
        // A view is reused only when the path, the file's write time and the line all match;
        // otherwise a new view replaces the cached one.
        var written = WrittenAt(line.Path);
        if (_rows.TryGetValue(line.Path, out var kept) && kept.Written == written && kept.View.Line == line)
            return kept.View;
        var view = new SpokenLineViewModel(this, line);
        _rows[line.Path] = (written, view);
        return view;
    }

    /// <summary>
    /// Unreadable attributes give MinValue; a missing file does not throw here, since
    /// GetLastWriteTimeUtc returns a fixed placeholder time for it.
    /// </summary>
    private static DateTime WrittenAt(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTime.MinValue; }
    }

    /// <summary>
    /// Raises what depends on the prepared sample and the mode, and re-checks whether Speak can
    /// run.
    /// </summary>
    private void RefreshSpeak()
    {
        OnPropertyChanged(nameof(SpeakCaption));
        OnPropertyChanged(nameof(ShowsCtrlEnter));
        OnPropertyChanged(nameof(SampleLine));
        SpeakCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The screen's own clock, not the host's.</summary>
    internal DateTimeOffset Now => _clock.GetUtcNow();
    /// <summary>What the screen says when there is no microphone, naming the likeness.</summary>
    public string NoMicrophoneMessage => VoiceCopy.NoMicrophoneMessage(LikenessName);

    /// <summary>Hands a job's progress to the UI thread.</summary>
    private sealed class UiProgress(IUiDispatcher dispatcher, Action<VoiceJobUpdate> apply) : IProgress<VoiceJobUpdate>
    {
        /// <summary>
        /// Each report is posted rather than run inline, so the apply callback and the Current
        /// check inside it always run on the UI thread, possibly after the job has already
        /// finished.
        /// </summary>
        public void Report(VoiceJobUpdate value) => dispatcher.Post(() => apply(value));
    }

    /// <summary>
    /// One running job per slot per likeness: Prepare and Speak keep running when the screen moves
    /// to another likeness, while Read is cancelled on such a move.
    /// </summary>
    private enum JobSlot
    {
        Prepare,
        Speak,
        Read,
    }
}
