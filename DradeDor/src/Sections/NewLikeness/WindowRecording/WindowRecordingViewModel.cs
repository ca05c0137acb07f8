/*
 * Drives a capture screen through five states held in Screen: choosing a window and area,
 * recording, paused, the list of finished recordings, and choosing a person. Window listing,
 * snapshots, motion reads, frame intake and tile decoding run through Background and then resume
 * on the calling context. A PeriodicTimer loop ticks the WindowRecorder off that context and posts
 * each result back through the dispatcher. _recorder and _recordingFolder are shared by that loop
 * and the UI side, and are cleared under _tickGate. Each recording gets its own folder under a
 * per-instance temporary root that Dispose deletes, and bitmaps are disposed whenever they are
 * replaced or dropped.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;
using DradeDor.Platform;
using DradeDor.Sections.Library.Voice;
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

// The take done from a window on the screen: choose the window with a thumbnail of
// each, see the one you chose at full size, change the area by dragging or with the
// keyboard, then Record has the window taken about four times a second and keeps only
// the part you chose.
//
// The bar is one place for Back, Close, Start, Stop and the timer.
public sealed partial class WindowRecordingViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Sizes in pixels and counts used below: row thumbnails are shrunk to RowPictureSide, the live
    /// strip keeps NewestShown thumbnails, a motion read gathers at most MotionPictures frames, and
    /// the person screen shows up to FacesShown faces of FaceSide each.
    /// </summary>
    internal const int RowPictureSide = 320;
    internal const int NewestShown = 5;
    internal const int MotionPictures = 6;
    internal const string RecordingScratchPrefix = "calletec-recording-";
    public const string CouldNotReadTheWindow = "Calletec could not read that window. Choose another window.";
    internal const int PreviewFrames = 5;
    internal const int FacesShown = 6;
    internal const int TileWidth = 220;
    internal const int FaceSide = 112;

    /// <summary>
    /// Default pause between motion frames; ReadMotionAsync stops after ten of these gaps, so with
    /// 200 ms it reads for at most about two seconds.
    /// </summary>
    private static readonly TimeSpan MotionGap = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Passed to Snapshot as the longest wait for a single still of a listed window.
    /// </summary>
    private static readonly TimeSpan SnapshotWait = TimeSpan.FromSeconds(2);

    private readonly IWindowCapture _capture;
    private readonly IPhotographIntake _intake;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _clock;
    private readonly IWindowRecordingHost _host;
    /// <summary>
    /// Scratch root for every recording folder and the joined sound file; Dispose deletes the whole
    /// tree.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Handle of the window last recorded, so the next listing chooses it again if it is still
    /// there and can be chosen.
    /// </summary>
    private nint? _lastWindow;
    private WindowRecorder? _recorder;
    private CancellationTokenSource? _loop;
    /// <summary>
    /// Set by any manual area change; Pause clears it so a later motion read only moves the area if
    /// the user has not touched it since.
    /// </summary>
    private bool _touchedSincePause;
    /// <summary>
    /// Recording time gathered before the current segment; a segment runs from a start or resume to
    /// a pause.
    /// </summary>
    private TimeSpan _before;
    /// <summary>
    /// Clock timestamp at which the current segment began.
    /// </summary>
    private long _segmentStart;
    private string? _recordingFolder;
    private RecordingSound? _sound;
    /// <summary>
    /// Single undo slot: the last removed recording and the index it had.
    /// </summary>
    private (RecordingItem Recording, int At)? _removed;
    /// <summary>
    /// Guards _recorder and _recordingFolder so a tick in progress never sees the recorder disposed
    /// under it.
    /// </summary>
    private readonly object _tickGate = new();

    /// <summary>
    /// Null root gives a unique folder under the system temp path, so two instances never share
    /// scratch files.
    /// </summary>
    internal WindowRecordingViewModel(IWindowCapture capture, IPhotographIntake intake, IUiDispatcher dispatcher, TimeProvider clock, IWindowRecordingHost host, string? root = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(intake);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(host);
        _capture = capture;
        _intake = intake;
        _dispatcher = dispatcher;
        _clock = clock;
        _host = host;
        _root = root ?? Path.Combine(Path.GetTempPath(), RecordingScratchPrefix + Guid.NewGuid().ToString("N"));
        // Keeps the counts, totals and the go-on command in step with every add, insert, remove
        // and clear of Recordings.
        Recordings.CollectionChanged += (_, _) => RecountRecordings();
    }
    /// <summary>
    /// Raised by each ShowWindowsAsync call; an older call that sees a different value stops
    /// touching the lists.
    /// </summary>
    private int _version;
    /// <summary>
    /// Checked after awaits so work finishing after Dispose does not fill lists or pictures again.
    /// </summary>
    private bool _disposed;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsWindowScreen), nameof(IsRecordingScreen), nameof(IsPausedScreen))]
    [NotifyPropertyChangedFor(nameof(IsRecordingsScreen), nameof(IsPersonScreen))] [NotifyPropertyChangedFor(nameof(ShowsEditor), nameof(ShowsWindowRow))]
    [NotifyPropertyChangedFor(nameof(IsLive), nameof(Heading), nameof(Caption))]
    [NotifyPropertyChangedFor(nameof(ShowsCaption), nameof(ShowsLooksBlack), nameof(AreaIsLocked))] private WindowRecordingScreen _screen;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ChosenLine), nameof(Heading))] private WindowChoice? _chosen;
    [ObservableProperty] private Bitmap? _still;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsLooksBlack))] private bool _looksBlack;
    [ObservableProperty] private bool _nothingMoves;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsLooksBlack), nameof(AreaIsLocked), nameof(ShowsCaption))] private bool _showsProtected;
    [ObservableProperty] private string? _readFailure;
    [ObservableProperty] private string? _pausedLine;
    [ObservableProperty] private Bitmap? _live;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanUndo))] private string? _removedLine;
    [ObservableProperty] private string _elapsedText = WindowRecordingCopy.Clock(TimeSpan.Zero);
    [ObservableProperty] private string _framesText = WindowRecordingCopy.Frames(0);

    /// <summary>
    /// ShowsBack, ShowsClose and CanStart depend on ShowsProtected, so the bar must be raised when
    /// it changes.
    /// </summary>
    partial void OnShowsProtectedChanged(bool value) => RaiseBar();

    /// <summary>
    /// Runs slow work; tests or hosts can swap it, for example to run inline instead of on the
    /// thread pool.
    /// </summary>
    internal Func<Func<Task>, Task> Background { get; set; } = work => Task.Run(work);
    internal TimeSpan MotionGapFor { get; set; } = MotionGap;
    /// <summary>
    /// With false no timer loop starts and ticks happen only through RecordTickNow.
    /// </summary>
    internal bool TicksItself { get; set; } = true;
    public ObservableCollection<WindowChoice> Windows { get; } = new();
    public ObservableCollection<CrumbPart> Crumbs { get; } = new();
    public ObservableCollection<NewestFrame> Newest { get; } = new();
    /// <summary>
    /// People found across finished recordings, largest group first; each list holds that person's
    /// frame tiles.
    /// </summary>
    private List<IReadOnlyList<RecordedFrameTile>> _people = [];
    public ObservableCollection<RecordingItem> Recordings { get; } = new();
    public ObservableCollection<PersonRow> People { get; } = new();
    internal IListen? Listen { get; set; }

    public bool IsWindowScreen => Screen == WindowRecordingScreen.WindowAndArea;
    public bool IsRecordingScreen => Screen == WindowRecordingScreen.Recording;
    public bool IsPausedScreen => Screen == WindowRecordingScreen.Paused;
    public bool IsRecordingsScreen => Screen == WindowRecordingScreen.Recordings;
    public bool IsPersonScreen => Screen == WindowRecordingScreen.Person;
    public bool ShowsEditor => IsWindowScreen || IsPausedScreen;
    public bool ShowsWindowRow => IsWindowScreen;
    public bool IsLive => IsRecordingScreen;
    public bool AreaIsLocked => IsWindowScreen && ShowsProtected;
    public bool ShowsLooksBlack => IsWindowScreen && LooksBlack && !ShowsProtected;
    public string Heading => Screen switch
    {
        WindowRecordingScreen.Recording => WindowRecordingCopy.RecordingHeading(Chosen?.Title ?? string.Empty),
        WindowRecordingScreen.Paused => WindowRecordingCopy.RecordingHeading(Chosen?.Title ?? string.Empty),
        WindowRecordingScreen.Recordings => "Your recordings",
        WindowRecordingScreen.Person => "Who is the likeness?",
        _ => "Choose the window and the area to keep",
    };
    public string Caption => Screen switch
    {
        WindowRecordingScreen.Recording => "The large view is what Calletec keeps: only your area, about 4 frames a second. You can cover the window. Do not minimise it.",
        WindowRecordingScreen.Recordings => "Each video is usually one look. More looks give a better likeness. Open a video to see and untick its frames.",
        WindowRecordingScreen.Person => "More than one person is in your recordings. Calletec chose the one seen most. Frames of the others are left out.",
        _ => "The window you used last is chosen. Calletec marked the part that moves. Drag an edge or a corner to change it.",
    };
    /// <summary>
    /// Hidden while paused, and on the window screen while the window is marked protected.
    /// </summary>
    public bool ShowsCaption => !IsPausedScreen && (!IsWindowScreen || !ShowsProtected);
    public string ChosenLine => Chosen is { } chosen ? chosen.Title + " · " + chosen.App : string.Empty;
    public int StillWidth { get; private set; }
    public int StillHeight { get; private set; }
    internal KeptArea Area { get; private set; }
    internal KeptArea? Suggested { get; private set; }
    public int AreaX => Area.X;
    public int AreaY => Area.Y;
    public int AreaWidth => Area.Width;
    public int AreaHeight => Area.Height;
    public string AreaTag => WindowRecordingCopy.Size(Area.Width, Area.Height);
    public string KeptAreaLine => WindowRecordingCopy.KeptArea((Area.Width, Area.Height), (StillWidth, StillHeight));
    /// <summary>
    /// Start needs a chosen window that is not minimised, a still to mark an area on, and no
    /// protection.
    /// </summary>
    public bool CanStart => Chosen is { IsMinimised: false } && Still is not null && !ShowsProtected;
    /// <summary>
    /// On the window screen Back is replaced by Close once protection is shown; during recording
    /// neither shows.
    /// </summary>
    public bool ShowsBack => (IsWindowScreen && !ShowsProtected) || IsPersonScreen;
    public bool ShowsClose => IsWindowScreen && ShowsProtected;
    public bool ShowsStart => IsWindowScreen;
    public bool ShowsStop => IsRecordingScreen || IsPausedScreen;
    public bool ShowsClock => IsRecordingScreen || IsPausedScreen;
    public string BarWord => IsPausedScreen ? "Paused" : "Recording";
    public bool CanUndo => RemovedLine is not null;
    public bool HasRecordings => Recordings.Count > 0;
    public string RecordingsTotal => WindowRecordingCopy.RecordingsTotal(Recordings.Count, TickedFrames);
    public int PeopleCount => _people.Count;
    public string RecordingsPrimary => PeopleCount > 1 ? "Next" : WindowRecordingCopy.AddFrames(TickedFrames);
    /// <summary>
    /// Blocks going on while any recording is still being read or when no frame is ticked.
    /// </summary>
    public bool CanGoOnFromRecordings =>
        Recordings.Count > 0 && Recordings.All(r => !r.IsReading) && TickedFrames > 0;
    public string PersonPrimary => WindowRecordingCopy.AddFrames(ChosenPersonFrames().Count);
    private int TickedFrames => Recordings.Sum(r => r.Ticked);

    /// <summary>
    /// Returns to the recordings list if there are any; otherwise lists windows afresh.
    /// </summary>
    internal Task OpenAsync()
    {
        if (Recordings.Count > 0)
        {
            GoTo(WindowRecordingScreen.Recordings);
            return Task.CompletedTask;
        }
        return ShowWindowsAsync();
    }

    /// <summary>
    /// The version is taken after switching screens; if another listing starts or the view model is
    /// disposed during the await, this call returns without touching Windows.
    /// </summary>
    internal async Task ShowWindowsAsync()
    {
        ShowsProtected = false;
        ReadFailure = null;
        GoTo(WindowRecordingScreen.WindowAndArea);
        var version = ++_version;
        IReadOnlyList<CapturableWindow> listed = [];
        await Background(() =>
        {
            listed = _capture.ListWindows();
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        if (version != _version || _disposed)
        {
            return;
        }
        // Old entries are kept by handle so a window that is listed again keeps its protection
        // flag and last area, while its old thumbnail is disposed and read again.
        var before = Windows.ToDictionary(w => w.Window.Handle);
        Windows.Clear();
        foreach (var old in before.Values)
        {
            old.Picture?.Dispose();
            old.Picture = null;
        }
        foreach (var window in listed)
        {
            var choice = new WindowChoice(window);
            if (before.TryGetValue(window.Handle, out var earlier))
            {
                choice.IsProtected = earlier.IsProtected;
                choice.LastArea = earlier.LastArea;
            }
            Windows.Add(choice);
        }
        // Prefers the window used last, then the first window that can be chosen.
        var first = Windows.FirstOrDefault(w => w.Window.Handle == _lastWindow && w.CanChoose)
            ?? Windows.FirstOrDefault(w => w.CanChoose);
        if (first is not null)
        {
            await ChooseAsync(first).ConfigureAwait(true);
        }
        // Thumbnails for the rest are read one at a time and the loop stops as soon as a newer
        // listing or Dispose takes over.
        foreach (var choice in Windows.Where(w => w.CanChoose && w.Picture is null).ToList())
        {
            if (version != _version || _disposed)
            {
                return;
            }
            await ReadStillAsync(choice).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Ignored outside the window screen or for a window that cannot be chosen.
    /// </summary>
    internal async Task ChooseAsync(WindowChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        if (!choice.CanChoose || !IsWindowScreen)
        {
            return;
        }
        // The outgoing choice keeps its area, but only if it had a still, so a default area is not
        // saved.
        if (Chosen is not null && Chosen != choice && Chosen.Still is not null)
        {
            Chosen.LastArea = Area;
        }
        foreach (var window in Windows)
        {
            window.IsChosen = window == choice;
        }
        Chosen = choice;
        ShowsProtected = choice.IsProtected;
        ReadFailure = null;
        // Motion is read once per choice; it sets the still, the moving part and the black flag
        // that ShowStill then uses.
        if (!choice.MotionRead)
        {
            await ReadMotionAsync(choice).ConfigureAwait(true);
        }
        // If the user picked another window during the motion read, the still of this one is not
        // shown.
        if (Chosen == choice)
        {
            ShowStill(choice);
        }
    }

    [RelayCommand]
    private Task ChooseWindow(WindowChoice? choice) => choice is not null ? ChooseAsync(choice) : Task.CompletedTask;

    /// <summary>
    /// Ignored when no editor shows, when protection locks the area, or when there is no still to
    /// measure against; Suggested is handed to Drag along with the still's size.
    /// </summary>
    internal void DragArea(AreaHandle handle, int dx, int dy)
    {
        if (!ShowsEditor || AreaIsLocked || StillWidth <= 0 || StillHeight <= 0)
        {
            return;
        }
        _touchedSincePause = true;
        SetArea(Area.Drag(handle, dx, dy, StillWidth, StillHeight, Suggested));
    }

    internal void NudgeArea(AreaHandle handle, int dx, int dy, bool shift)
    {
        if (!ShowsEditor || AreaIsLocked || StillWidth <= 0 || StillHeight <= 0)
        {
            return;
        }
        _touchedSincePause = true;
        SetArea(Area.Nudge(handle, dx, dy, shift, StillWidth, StillHeight));
    }

    [RelayCommand]
    private void MarkTheVideoAgain()
    {
        _touchedSincePause = true;
        SetArea(Suggested ?? KeptArea.Whole(StillWidth, StillHeight));
    }

    [RelayCommand]
    private void UseTheWholeWindow()
    {
        _touchedSincePause = true;
        SetArea(KeptArea.Whole(StillWidth, StillHeight));
    }

    [RelayCommand]
    private void Back()
    {
        // From the person screen Back goes to the recordings; from the window screen it goes there
        // too when recordings exist, else it leaves; while recording or paused it does nothing.
        switch (Screen)
        {
            case WindowRecordingScreen.Person:
                GoTo(WindowRecordingScreen.Recordings);
                return;
            case WindowRecordingScreen.WindowAndArea:
                if (Recordings.Count > 0)
                {
                    RememberArea();
                    GoTo(WindowRecordingScreen.Recordings);
                    return;
                }
                RememberArea();
                _host.LeaveRecording();
                return;
            case WindowRecordingScreen.Recordings:
                RememberArea();
                _host.LeaveRecording();
                return;
            default:
                return;
        }
    }

    [RelayCommand]
    private void Close() => Back();

    [RelayCommand]
    private void StartRecording()
    {
        if (!CanStart || Chosen is null || _host.RefuseUnlessAgreed())
        {
            return;
        }
        var session = _capture.Start(Chosen.Window);
        if (session is null)
        {
            ReadFailure = CouldNotReadTheWindow;
            return;
        }
        RememberArea();
        _lastWindow = Chosen.Window.Handle;
        // Each recording writes under its own folder; raw frames go to its frames subfolder.
        _recordingFolder = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        _recorder = new WindowRecorder(session, StillWidth, StillHeight, Area, Path.Combine(_recordingFolder, "frames"));
        // Sound is recorded only when a Listen source is set.
        _sound = Listen is { } listen ? new RecordingSound(listen, _recordingFolder) : null;
        _sound?.Begin();
        // A new recording starts its clock from zero, clears the strip of newest frames and drops
        // the last live picture.
        _before = TimeSpan.Zero;
        _segmentStart = _clock.GetTimestamp();
        foreach (var frame in Newest)
        {
            frame.Picture.Dispose();
        }
        Newest.Clear();
        var live = Live;
        Live = null;
        live?.Dispose();
        ElapsedText = WindowRecordingCopy.Clock(TimeSpan.Zero);
        FramesText = WindowRecordingCopy.Frames(0);
        GoTo(WindowRecordingScreen.Recording);
        StartLoop();
    }

    [RelayCommand]
    private void GoOnRecording()
    {
        if (_recorder is null || !IsPausedScreen)
        {
            return;
        }
        _recorder.GoOn(StillWidth, StillHeight, Area);
        _sound?.Begin();
        _segmentStart = _clock.GetTimestamp();
        PausedLine = null;
        GoTo(WindowRecordingScreen.Recording);
        StartLoop();
    }

    [RelayCommand]
    private Task Stop() => StopAsync();

    /// <summary>
    /// Stops the loop first, then reads the time and ends the sound, and only then detaches the
    /// recorder under the lock, so no tick runs against a disposed recorder.
    /// </summary>
    internal async Task StopAsync()
    {
        var recorder = _recorder;
        if (recorder is null || _recordingFolder is not { } folder)
        {
            return;
        }
        StopLoop();
        var elapsed = Elapsed();
        var sound = _sound;
        _sound = null;
        sound?.End();
        bool mostlyBlack;
        int kept;
        lock (_tickGate)
        {
            mostlyBlack = recorder.IsMostlyBlack;
            kept = recorder.Kept;
            recorder.Dispose();
            _recorder = null;
            _recordingFolder = null;
        }
        // A mostly black take is handled as protection; a take with no kept frames is dropped and
        // the window list shown again; neither becomes a recording.
        if (mostlyBlack || kept == 0)
        {
            sound?.Dispose();
            if (mostlyBlack)
            {
                Protect(folder);
                return;
            }
            TryDelete(folder);
            await ShowWindowsAsync().ConfigureAwait(true);
            return;
        }
        // The recording keeps the chosen window's title and app and the elapsed time; its sound,
        // when present, is finished into sound.wav in the same folder before the frames are read.
        var item = new RecordingItem(Chosen?.Title ?? string.Empty, Chosen?.App ?? string.Empty, elapsed, folder);
        if (sound is not null)
        {
            item.SoundPath = sound.Finish(Path.Combine(folder, "sound.wav"));
            item.SoundPeak = sound.Peak;
            sound.Dispose();
        }
        await ReadRecordingAsync(item, Path.Combine(folder, "frames")).ConfigureAwait(true);
    }

    /// <summary>
    /// Runs one tick on the calling thread and applies it directly, without the dispatcher.
    /// </summary>
    internal void RecordTickNow()
    {
        RecorderTick tick;
        lock (_tickGate)
        {
            if (_recorder is not { } recorder)
            {
                return;
            }
            tick = recorder.Tick(Elapsed());
        }
        Apply(tick);
    }

    /// <summary>
    /// Marks itself disposed before anything else so awaits that finish later return early; the
    /// loop stops before the recorder is disposed, and the scratch root is deleted last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        StopLoop();
        _sound?.Dispose();
        _sound = null;
        lock (_tickGate)
        {
            _recorder?.Dispose();
            _recorder = null;
        }
        ReplaceStill(null);
        Live?.Dispose();
        Live = null;
        foreach (var frame in Newest)
        {
            frame.Picture.Dispose();
        }
        Newest.Clear();
        foreach (var recording in Recordings)
        {
            Retire(recording);
        }
        if (_removed is { } removed)
        {
            Retire(removed.Recording);
        }
        ClearPeople();
        foreach (var window in Windows)
        {
            window.Picture?.Dispose();
            window.Picture = null;
        }
        TryDelete(_root);
    }

    /// <summary>
    /// With no still the editor is cleared to zero size; otherwise the area is, in order, the
    /// window's last area, its moving part, or the whole still, passed through Within with the
    /// still's size.
    /// </summary>
    private void ShowStill(WindowChoice choice)
    {
        var still = choice.Still;
        if (still is null)
        {
            ReplaceStill(null);
            StillWidth = StillHeight = 0;
            Area = default;
            Suggested = null;
            RaiseArea();
            return;
        }
        ReplaceStill(FramePictures.FromFrame(still));
        StillWidth = still.Width;
        StillHeight = still.Height;
        Suggested = choice.Moving;
        NothingMoves = choice.Moving is null;
        LooksBlack = choice.LooksBlack;
        Area = (choice.LastArea ?? choice.Moving ?? KeptArea.Whole(still.Width, still.Height)).Within(still.Width, still.Height);
        RaiseArea();
    }

    /// <summary>
    /// Snapshot runs in the background; the result is only kept if no still arrived meanwhile, and
    /// the thumbnail is built from whatever still the choice holds.
    /// </summary>
    private async Task ReadStillAsync(WindowChoice choice)
    {
        CapturedFrame? still = null;
        await Background(() =>
        {
            still = _capture.Snapshot(choice.Window, SnapshotWait);
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        if (still is not null && choice.Still is null)
        {
            choice.Still = still;
        }
        if (choice.Still is { } kept && choice.Picture is null)
        {
            choice.Picture = FramePictures.FromFrame(FrameReading.Shrink(kept, RowPictureSide));
        }
    }

    /// <summary>
    /// Opens its own capture session and collects up to MotionPictures frames, pausing MotionGapFor
    /// between them and stopping after ten gaps, when the session closes, or, with a zero gap,
    /// after 24 tries.
    /// </summary>
    private async Task ReadMotionAsync(WindowChoice choice)
    {
        var pictures = new List<CapturedFrame>();
        await Background(async () =>
        {
            using var session = _capture.Start(choice.Window);
            if (session is null)
            {
                return;
            }
            var start = _clock.GetTimestamp();
            var gap = MotionGapFor;
            var limit = gap * 10;
            var tries = 0;
            while (pictures.Count < MotionPictures
                && (gap == TimeSpan.Zero ? tries++ < 24 : _clock.GetElapsedTime(start) < limit)
                && !session.IsClosed)
            {
                if (session.TryGetFrame() is { } frame)
                {
                    pictures.Add(frame);
                }
                if (pictures.Count < MotionPictures && gap > TimeSpan.Zero)
                {
                    await Task.Delay(gap, _clock).ConfigureAwait(false);
                }
            }
        }).ConfigureAwait(true);
        // No frame at all falls back to a single snapshot.
        if (pictures.Count == 0)
        {
            await ReadStillAsync(choice).ConfigureAwait(true);
            return;
        }
        // Only frames the size of the newest are compared, so a resize during the read does not
        // mix sizes; with six frames where the first two are older sizes, four are compared.
        var newest = pictures[^1];
        var sameSize = pictures.Where(p => p.Width == newest.Width && p.Height == newest.Height).ToList();
        choice.Still = newest;
        choice.MotionRead = true;
        choice.Moving = FrameReading.MovingPart(sameSize);
        // When nothing moves, a black part of the newest frame is offered as the area instead.
        if (choice.Moving is null && FrameReading.BlackPart(newest) is { } black)
        {
            choice.Moving = black;
        }
        choice.LooksBlack = choice.Moving is { } moving && FrameReading.IsBlack(newest, moving);
        // The new thumbnail is set before the old one is disposed, so the row never shows a
        // disposed bitmap.
        var old = choice.Picture;
        choice.Picture = FramePictures.FromFrame(FrameReading.Shrink(newest, RowPictureSide));
        old?.Dispose();
    }

    private void SetArea(KeptArea area)
    {
        // Math.Max keeps Within from getting a zero size when no still is loaded.
        Area = area.Within(Math.Max(1, StillWidth), Math.Max(1, StillHeight));
        RaiseArea();
    }

    /// <summary>
    /// Every area-derived property is raised together, and Start is rechecked because CanStart
    /// reads Still.
    /// </summary>
    private void RaiseArea()
    {
        OnPropertyChanged(nameof(Area));
        OnPropertyChanged(nameof(AreaX));
        OnPropertyChanged(nameof(AreaY));
        OnPropertyChanged(nameof(AreaWidth));
        OnPropertyChanged(nameof(AreaHeight));
        OnPropertyChanged(nameof(AreaTag));
        OnPropertyChanged(nameof(KeptAreaLine));
        OnPropertyChanged(nameof(StillWidth));
        OnPropertyChanged(nameof(StillHeight));
        OnPropertyChanged(nameof(CanStart));
        StartRecordingCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Saved only when a still gave the area a real size.
    /// </summary>
    private void RememberArea()
    {
        if (Chosen is not null && StillWidth > 0)
        {
            Chosen.LastArea = Area;
        }
    }

    private void StartLoop()
    {
        // Any earlier loop is cancelled first so at most one loop ticks the recorder.
        StopLoop();
        if (!TicksItself)
        {
            return;
        }
        var loop = new CancellationTokenSource();
        _loop = loop;
        _ = RunLoopAsync(loop.Token);
    }

    /// <summary>
    /// Runs off the UI context; each tick is taken under the lock and its result posted to the
    /// dispatcher, which drops it if this loop was cancelled or the recorder changed in the
    /// meantime.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken stop)
    {
        try
        {
            using var timer = new PeriodicTimer(WindowRecorder.Every, _clock);
            while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false))
            {
                WindowRecorder? recorder;
                RecorderTick tick;
                lock (_tickGate)
                {
                    recorder = _recorder;
                    if (recorder is null || stop.IsCancellationRequested)
                    {
                        return;
                    }
                    tick = recorder.Tick(Elapsed());
                }
                _dispatcher.Post(() =>
                {
                    if (!stop.IsCancellationRequested && _recorder == recorder)
                    {
                        Apply(tick);
                    }
                });
                // A resize that carries the new frame, protection and close each end this loop;
                // Apply pauses or stops, and resuming starts a fresh loop.
                if (tick.Kind is RecorderTickKind.Protected or RecorderTickKind.Closed
                    || (tick.Kind == RecorderTickKind.Resized && tick.Window is not null))
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any other failure while the loop is still wanted shows the read failure;
            // out-of-memory is let through.
            if (!stop.IsCancellationRequested)
            {
                _dispatcher.Post(() =>
                {
                    if (!stop.IsCancellationRequested)
                    {
                        ReadFailure = CouldNotReadTheWindow;
                    }
                });
            }
        }
    }

    /// <summary>
    /// Cancel and dispose, so a loop waiting on the timer ends with OperationCanceledException.
    /// </summary>
    private void StopLoop()
    {
        _loop?.Cancel();
        _loop?.Dispose();
        _loop = null;
    }

    /// <summary>
    /// While paused the time stands at what was gathered; otherwise the current segment is added,
    /// for example 12 s before plus 3 s since resuming gives 15 s.
    /// </summary>
    private TimeSpan Elapsed() => IsPausedScreen ? _before : _before + _clock.GetElapsedTime(_segmentStart);

    private void Apply(RecorderTick tick)
    {
        switch (tick.Kind)
        {
            // The new live picture replaces the old before disposal; a 160-wide thumbnail goes to
            // the front of Newest and the oldest beyond NewestShown are removed and disposed.
            case RecorderTickKind.Kept when tick.Cut is { } cut:
                var live = Live;
                Live = FramePictures.FromFrame(cut);
                live?.Dispose();
                Newest.Insert(0, new NewestFrame(FramePictures.FromFrame(FrameReading.Shrink(cut, 160)), WindowRecordingCopy.FrameClock(tick.At)));
                while (Newest.Count > NewestShown)
                {
                    var last = Newest[^1];
                    Newest.RemoveAt(Newest.Count - 1);
                    last.Picture.Dispose();
                }
                ElapsedText = WindowRecordingCopy.Clock(tick.At);
                FramesText = WindowRecordingCopy.Frames(_recorder?.Kept ?? 0);
                return;
            // A resize only pauses when the tick carries the window's new frame; otherwise it
            // falls through to the clock update.
            case RecorderTickKind.Resized when tick.Window is { } window:
                Pause(window);
                return;
            // Protection detaches the recorder and folder under the lock, so a later StopAsync
            // finds no recorder and returns at once.
            case RecorderTickKind.Protected:
                StopLoop();
                string? folder;
                lock (_tickGate)
                {
                    folder = _recordingFolder;
                    _recorder?.Dispose();
                    _recorder = null;
                    _recordingFolder = null;
                }
                if (folder is not null)
                {
                    Protect(folder);
                }
                return;
            // A closed window ends the take as a normal stop, keeping the frames already taken.
            case RecorderTickKind.Closed:
                _ = StopAsync();
                return;
        }
        ElapsedText = WindowRecordingCopy.Clock(tick.At);
    }

    /// <summary>
    /// Adds the running segment to _before, ends the sound segment and shows the resized window as
    /// the still, scaling the area to the new size.
    /// </summary>
    private void Pause(CapturedFrame window)
    {
        StopLoop();
        _before += _clock.GetElapsedTime(_segmentStart);
        _sound?.End();
        var kept = _recorder?.Kept ?? 0;
        var area = Area;
        var oldWidth = Math.Max(1, StillWidth);
        var oldHeight = Math.Max(1, StillHeight);
        ReplaceStill(FramePictures.FromFrame(window));
        StillWidth = window.Width;
        StillHeight = window.Height;
        Suggested = null;
        // Each edge scales by new over old size; an area at X 100 and width 400 in an 800-wide
        // still becomes X 150 and width 600 when the window grows to 1200.
        Area = new KeptArea(
            area.X * window.Width / oldWidth,
            area.Y * window.Height / oldHeight,
            area.Width * window.Width / oldWidth,
            area.Height * window.Height / oldHeight).Within(window.Width, window.Height);
        PausedLine = WindowRecordingCopy.Paused(kept);
        _touchedSincePause = false;
        GoTo(WindowRecordingScreen.Paused);
        RaiseArea();
        // Started without waiting, so the paused screen shows at once while motion is read again.
        _ = MarkAgainAfterResizeAsync(window);
    }

    private async Task MarkAgainAfterResizeAsync(CapturedFrame first)
    {
        var choice = Chosen;
        if (choice is null)
        {
            return;
        }
        await ReadMotionAsync(choice).ConfigureAwait(true);
        // The suggestion only applies if still paused and the window has not changed size again
        // since this pause.
        if (!IsPausedScreen || choice.Still is not { } still || still.Width != first.Width || still.Height != first.Height)
        {
            return;
        }
        Suggested = choice.Moving;
        // The area moves to the new moving part only when the user has not changed it since the
        // pause.
        if (choice.Moving is { } moving && !_touchedSincePause)
        {
            SetArea(moving);
        }
    }

    /// <summary>
    /// Drops the take's sound and folder and marks the chosen window protected, which
    /// ShowWindowsAsync carries over to later listings; the window screen then shows it locked.
    /// </summary>
    private void Protect(string folder)
    {
        _sound?.Dispose();
        _sound = null;
        TryDelete(folder);
        if (Chosen is not null)
        {
            Chosen.IsProtected = true;
        }
        ShowsProtected = true;
        GoTo(WindowRecordingScreen.WindowAndArea);
        if (Chosen is not null)
        {
            ShowStill(Chosen);
        }
        RaiseArea();
    }

    /// <summary>
    /// Bar and crumbs depend on Screen, so they are rebuilt after every change.
    /// </summary>
    private void GoTo(WindowRecordingScreen screen)
    {
        Screen = screen;
        RaiseBar();
        RebuildCrumbs();
    }

    private void RaiseBar()
    {
        OnPropertyChanged(nameof(ShowsBack));
        OnPropertyChanged(nameof(ShowsClose));
        OnPropertyChanged(nameof(ShowsStart));
        OnPropertyChanged(nameof(ShowsStop));
        OnPropertyChanged(nameof(ShowsClock));
        OnPropertyChanged(nameof(BarWord));
        OnPropertyChanged(nameof(CanStart));
        StartRecordingCommand.NotifyCanExecuteChanged();
    }

    private void RebuildCrumbs()
    {
        Crumbs.Clear();
        // While recording or paused the crumbs carry no commands, so they cannot leave the take
        // midway.
        var recording = IsRecordingScreen || IsPausedScreen;
        var leave = recording ? null : LeaveCommand;
        var showRecordings = recording ? null : ShowRecordingsCommand;
        Crumbs.Add(new CrumbPart("Your photographs", leave, false));
        switch (Screen)
        {
            case WindowRecordingScreen.WindowAndArea:
                if (Recordings.Count > 0)
                {
                    Crumbs.Add(new CrumbPart("Recordings", showRecordings, false) { HasChevron = true });
                }
                Crumbs.Add(new CrumbPart("Window and area", null, true) { HasChevron = true });
                return;
            case WindowRecordingScreen.Recording:
            case WindowRecordingScreen.Paused:
                Crumbs.Add(new CrumbPart("Window and area", null, false) { HasChevron = true });
                Crumbs.Add(new CrumbPart("Recording", null, true) { HasChevron = true });
                return;
            case WindowRecordingScreen.Recordings:
                Crumbs.Add(new CrumbPart("Recordings", null, true) { HasChevron = true });
                return;
            case WindowRecordingScreen.Person:
                Crumbs.Add(new CrumbPart("Recordings", showRecordings, false) { HasChevron = true });
                Crumbs.Add(new CrumbPart("Person", null, true) { HasChevron = true });
                return;
            default:
                return;
        }
    }

    [RelayCommand]
    private void Leave()
    {
        RememberArea();
        _host.LeaveRecording();
    }

    [RelayCommand]
    private void ShowRecordings()
    {
        RememberArea();
        GoTo(WindowRecordingScreen.Recordings);
    }

    /// <summary>
    /// The old bitmap is disposed only when a different one replaces it.
    /// </summary>
    private void ReplaceStill(Bitmap? still)
    {
        var old = Still;
        Still = still;
        if (old != still && old is not null)
        {
            old.Dispose();
        }
    }

    /// <summary>
    /// Delete failures from IO or access are ignored; the folder may stay behind.
    /// </summary>
    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    [RelayCommand]
    private Task RecordAnotherVideo()
    {
        // Clears the protection line so the window screen opens unlocked.
        ShowsProtected = false;
        return ShowWindowsAsync();
    }

    [RelayCommand]
    private void Undo()
    {
        if (_removed is not { } removed)
        {
            return;
        }
        Recordings.Insert(Math.Min(removed.At, Recordings.Count), removed.Recording);
        _removed = null;
        RemovedLine = null;
        Regroup();
    }

    [RelayCommand]
    private async Task GoOnFromRecordings()
    {
        if (!CanGoOnFromRecordings)
        {
            return;
        }
        if (PeopleCount > 1)
        {
            BuildPeople();
            GoTo(WindowRecordingScreen.Person);
            return;
        }
        await AddAsync([.. Recordings.SelectMany(r => r.Frames.Where(f => f.IsTicked).Select(f => (recording: r, tile: f)))], otherPeople: 0).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task AddPersonFrames()
    {
        var frames = ChosenPersonFrames();
        var chosenPerson = People.FirstOrDefault(p => p.IsChosen)?.Index ?? -1;
        var otherPeople = Recordings.Sum(r => r.Frames.Count(f => f.Person != chosenPerson));
        return AddAsync(frames, otherPeople);
    }

    /// <summary>
    /// The item is added and shown at once as reading, open and newest, so the list shows it while
    /// intake runs in the background.
    /// </summary>
    private async Task ReadRecordingAsync(RecordingItem item, string framesFolder)
    {
        foreach (var other in Recordings)
        {
            other.JustRecorded = false;
            other.IsOpen = false;
        }
        item.JustRecorded = true;
        item.IsOpen = true;
        item.IsReading = true;
        Wire(item);
        Recordings.Add(item);
        GoTo(WindowRecordingScreen.Recordings);
        _host.RecordingsChanged();
        // Kept frames are written to the recording's kept folder; NoReader stands until intake
        // returns.
        var read = RecordingFrames.NoReader;
        var kept = Path.Combine(item.Folder, "kept");
        await Background(async () =>
        {
            Directory.CreateDirectory(kept);
            read = await _intake.TakeRecordingFramesAsync(framesFolder, kept, null, CancellationToken.None).ConfigureAwait(false);
        }).ConfigureAwait(true);
        // After Dispose the frames are not added, so no new tiles or pictures appear.
        if (_disposed)
        {
            return;
        }
        item.OverlayOnPerson = read.OverlayOnPerson;
        foreach (var frame in read.Frames)
        {
            item.Frames.Add(new RecordedFrameTile(frame, () => FrameTickChanged(item)));
        }
        foreach (var frame in item.Frames.Take(PreviewFrames))
        {
            item.Preview.Add(frame);
        }
        // No failure line when frames were read; with none, intake's own failure wins, and a
        // recording that ended still gets no line.
        item.Failure = read.Frames.Count == 0 ? (read.Failure ?? (read.End == RecordingEnd.Still ? null : "Calletec could not take photographs from that recording.")) : null;
        item.IsReading = false;
        // Removal was disabled while reading; its command is rechecked now that reading is over.
        item.RemoveCommand?.NotifyCanExecuteChanged();
        // The raw frames are deleted once intake has written the kept ones.
        TryDeleteFrames(framesFolder);
        Regroup();
        await DecodeTilesAsync(item).ConfigureAwait(true);
    }

    /// <summary>
    /// All tiles are decoded to TileWidth in the background, then assigned on the calling context
    /// in one pass.
    /// </summary>
    private async Task DecodeTilesAsync(RecordingItem item)
    {
        var tiles = item.Frames.ToList();
        var decoded = new Bitmap?[tiles.Count];
        await Background(() =>
        {
            for (var i = 0; i < tiles.Count; i++)
            {
                decoded[i] = FramePictures.FromFile(tiles[i].Frame.Path, TileWidth);
            }
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        var retired = _disposed || (!Recordings.Contains(item) && _removed?.Recording != item);
        for (var i = 0; i < tiles.Count; i++)
        {
            if (retired)
            {
                decoded[i]?.Dispose();
            }
            else
            {
                tiles[i].Picture = decoded[i];
            }
        }
    }

    /// <summary>
    /// Removal is allowed only after reading finishes.
    /// </summary>
    private void Wire(RecordingItem item)
    {
        item.RemoveCommand = new RelayCommand(() => Remove(item), () => !item.IsReading);
        item.ToggleCommand = new RelayCommand(() => Toggle(item));
    }

    /// <summary>
    /// Only one recording is open at a time; toggling an open one closes it too.
    /// </summary>
    private void Toggle(RecordingItem item)
    {
        var open = !item.IsOpen;
        foreach (var recording in Recordings)
        {
            recording.IsOpen = false;
        }
        item.IsOpen = open;
    }

    /// <summary>
    /// A second removal makes the first permanent: its pictures are disposed and its folder
    /// deleted, since only one undo is kept.
    /// </summary>
    private void Remove(RecordingItem item)
    {
        var at = Recordings.IndexOf(item);
        if (at < 0 || item.IsReading)
        {
            return;
        }
        if (_removed is { } earlier)
        {
            Retire(earlier.Recording);
            TryDelete(earlier.Recording.Folder);
        }
        Recordings.RemoveAt(at);
        _removed = (item, at);
        RemovedLine = WindowRecordingCopy.Removed(item.Title);
        Regroup();
    }

    /// <summary>
    /// A tick change updates the item's own count, the totals, and each person's ticked count.
    /// </summary>
    private void FrameTickChanged(RecordingItem item)
    {
        item.Recount();
        RecountRecordings();
        foreach (var row in People)
        {
            row.FramesLine = WindowRecordingCopy.Frames(PersonTicked(row.Index));
        }
        OnPropertyChanged(nameof(PersonPrimary));
    }

    private void RecountRecordings()
    {
        OnPropertyChanged(nameof(HasRecordings));
        OnPropertyChanged(nameof(RecordingsTotal));
        OnPropertyChanged(nameof(RecordingsPrimary));
        OnPropertyChanged(nameof(CanGoOnFromRecordings));
        OnPropertyChanged(nameof(PeopleCount));
        GoOnFromRecordingsCommand.NotifyCanExecuteChanged();
        _host.RecordingsChanged();
    }

    /// <summary>
    /// Only finished recordings are grouped; Group returns lists of indexes into all, and people
    /// are ordered by frame count, so groups of 3 and 7 frames make the 7-frame group person 0.
    /// </summary>
    private void Regroup()
    {
        var all = Recordings.Where(r => !r.IsReading).SelectMany(r => r.Frames).ToList();
        var people = PeopleAcrossRecordings.Group([.. all.Select(t => t.Frame.Feature)])
            .Select(IReadOnlyList<RecordedFrameTile> (g) => [.. g.Select(i => all[i])])
            .OrderByDescending(p => p.Count)
            .ToList();
        for (var person = 0; person < people.Count; person++)
        {
            foreach (var tile in people[person])
            {
                tile.Person = person;
            }
        }
        _people = people;
        RecountRecordings();
    }

    /// <summary>
    /// One row per person, with the first, seen most, chosen; faces are cropped from up to
    /// FacesShown frames spread evenly over those that have a face, skipping crops that fail.
    /// </summary>
    private void BuildPeople()
    {
        ClearPeople();
        for (var person = 0; person < _people.Count; person++)
        {
            var frames = _people[person];
            var videos = Recordings.Where(r => r.Frames.Any(f => f.Person == person)).Select(r => r.Title).ToList();
            var index = person;
            var row = new PersonRow(person, WindowRecordingCopy.Person(person + 1), WindowRecordingCopy.InVideos(videos, Recordings.Count))
            {
                IsChosen = person == 0,
                FramesLine = WindowRecordingCopy.Frames(PersonTicked(person)),
            };
            row.ChooseCommand = new RelayCommand(() => ChoosePerson(index));
            foreach (var tile in Spread(frames.Where(f => f.Frame.Face is not null).ToList(), FacesShown))
            {
                if (FramePictures.Face(tile.Frame.Path, tile.Frame.Face!.Value, FaceSide) is { } face)
                {
                    row.Faces.Add(face);
                }
            }
            People.Add(row);
        }
        OnPropertyChanged(nameof(PersonPrimary));
    }

    /// <summary>
    /// Marks exactly one row chosen and refreshes the add button's count.
    /// </summary>
    private void ChoosePerson(int person)
    {
        foreach (var row in People)
        {
            row.IsChosen = row.Index == person;
        }
        OnPropertyChanged(nameof(PersonPrimary));
    }

    private int PersonTicked(int person) =>
        Recordings.Sum(r => r.Frames.Count(f => f.Person == person && f.IsTicked));

    /// <summary>
    /// Falls back to person 0 when no row is chosen; only ticked frames count.
    /// </summary>
    private List<(RecordingItem Recording, RecordedFrameTile Tile)> ChosenPersonFrames()
    {
        var chosen = People.FirstOrDefault(p => p.IsChosen)?.Index ?? 0;
        return [.. Recordings.SelectMany(r => r.Frames.Where(f => f.IsTicked && f.Person == chosen).Select(f => (r, f)))];
    }

    /// <summary>
    /// Nothing happens for an empty list or when the host refuses; file bytes are read in the
    /// background and frames that cannot be read are skipped.
    /// </summary>
    private async Task AddAsync(List<(RecordingItem Recording, RecordedFrameTile Tile)> frames, int otherPeople)
    {
        if (frames.Count == 0 || _host.RefuseUnlessAgreed())
        {
            return;
        }
        var toAdd = new List<RecordedFrameToAdd>(frames.Count);
        await Background(() =>
        {
            foreach (var (recording, tile) in frames)
            {
                try
                {
                    toAdd.Add(new RecordedFrameToAdd(
                        tile.Frame.Path,
                        File.ReadAllBytes(tile.Frame.Path),
                        new VideoFrameSource(recording.Title, tile.Frame.AtMilliseconds, tile.Frame.Frame, recording.VideoId)));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        // Counts each recording once for the number of videos and sums their overlay counts.
        var added = frames.Select(f => f.Recording).Distinct();
        var videos = added.Count();
        var overlays = added.Sum(r => r.OverlayOnPerson);
        // If the host does not take the frames everything stays as it was; on success the sound is
        // offered, every recording and the undo slot are disposed and deleted, and the screen is
        // left.
        if (!await _host.AddRecordedFramesAsync(toAdd, videos, otherPeople, overlays).ConfigureAwait(true))
        {
            return;
        }
        OfferTheSound(added);
        foreach (var recording in Recordings)
        {
            Retire(recording);
            TryDelete(recording.Folder);
        }
        if (_removed is { } removed)
        {
            Retire(removed.Recording);
            TryDelete(removed.Recording.Folder);
        }
        _removed = null;
        RemovedLine = null;
        Recordings.Clear();
        ClearPeople();
        _people = [];
        RecountRecordings();
        _host.LeaveRecording();
    }

    /// <summary>
    /// Picks count items evenly from first to last; 10 items and 6 picks give indexes 0, 2, 4, 5, 7
    /// and 9.
    /// </summary>
    private static IEnumerable<T> Spread<T>(List<T> items, int count)
    {
        if (items.Count <= count)
        {
            return items;
        }
        return Enumerable.Range(0, count).Select(i => items[(int)Math.Round((double)(i * (items.Count - 1)) / (count - 1))]);
    }

    private static void TryDeleteFrames(string folder) => TryDelete(folder);

    /// <summary>
    /// Only sound that exists and peaks above 0.02 is joined into one file under the scratch root,
    /// and it is offered only when Join succeeds.
    /// </summary>
    private void OfferTheSound(IEnumerable<RecordingItem> added)
    {
        var sounds = added
            .Where(r => r.SoundPath is not null && r.SoundPeak > 0.02 && File.Exists(r.SoundPath))
            .Select(r => r.SoundPath!)
            .ToList();
        if (sounds.Count == 0)
        {
            return;
        }
        var joined = Path.Combine(_root, "sound-" + Guid.NewGuid().ToString("N") + ".wav");
        if (RecordingSound.Join(sounds, joined) is not null)
        {
            _host.OfferVoiceFrom(joined);
        }
    }

    /// <summary>
    /// Disposes the tile pictures only; the recording's folder stays until deleted elsewhere.
    /// </summary>
    private static void Retire(RecordingItem item)
    {
        foreach (var tile in item.Frames)
        {
            tile.Picture?.Dispose();
            tile.Picture = null;
        }
    }

    /// <summary>
    /// Disposes every face picture before the rows are cleared.
    /// </summary>
    private void ClearPeople()
    {
        foreach (var row in People)
        {
            foreach (var face in row.Faces)
            {
                face.Dispose();
            }
        }
        People.Clear();
    }
}
