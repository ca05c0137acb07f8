/*
 * Follows one cloud training job by re-reading a shared watch object every time it raises
 * PropertyChanged, and turns what it finds into bindable status, sentence, started-bar and button
 * state. Read sorts the job into one of three cases by comparing job ids: the watch is following
 * it (live), the watch is keeping it (finished but waiting), or neither (ended). Ending is
 * terminal: once HasEnded is set, Read returns early, so the shown state freezes. The constructor
 * subscribes to the watch and then reads once, and Dispose removes that subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Windows;
using DradeDor.Motion;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// The beat of the Calletec Cloud run. From the moment the run
/// is chosen until the run ends, the person stands in one
/// unbroken beat. The run is <c>Training on Calletec
/// Cloud</c>; when it ends, the word turns to <c>Trained on
/// Calletec Cloud</c>, or — if the cloud brought back nothing —
/// to <c>Training on Calletec Cloud ended</c>.
///
/// The run watches the one watch this app already keeps: the
/// same sentence, the same single stop. A run whose job is
/// still kept here shows the watch's status until the person
/// deals with it.
/// </summary>
public sealed partial class CalletecCloudRunViewModel : ObservableObject, IDisposable
{
    /// <summary>The started bar's words.</summary>
    public const string StartedBarTitle = "Training started on Calletec Cloud.";

    /// <summary>The one-word status while a run is live.</summary>
    public const string TrainingWord = "Training on Calletec Cloud";

    /// <summary>The one-word status when a likeness came
    /// back.</summary>
    public const string TrainedWord = "Trained on Calletec Cloud";

    /// <summary>The one-word ending when nothing came back.</summary>
    public const string EndedWord = "Training on Calletec Cloud ended";

    /// <summary>
    /// The watch is shared and outlives this model; it holds a reference back through the
    /// PropertyChanged handler until Dispose runs.
    /// </summary>
    private readonly ICalletecCloudTrainWatch _watch;
    private readonly IMotionSettings? _motion;
    private readonly Action? _goToPhotographs;
    private readonly Action? _makeAScene;

    /// <summary>
    /// These fields change only through the property setters called from Read, so bound views
    /// always get change notifications; _hasEnded never goes back to false once set.
    /// </summary>
    private string? _likenessName;
    private string? _sentence;
    private bool _showsStartedBar;
    private string? _startedBarMessage;
    private bool _canStop;
    private bool _hasEnded;
    private bool _isStillKept;
    private bool _endedWithALikeness;
    private bool _disposed;

    /// <summary>The stop button's words — a stop said
    /// plainly.</summary>
    public const string StopLabel = "Stop training";

    /// <summary>The button that carries the person back to
    /// their photographs.</summary>
    public const string GoToPhotographsLabel = "Go to Your Photographs";

    /// <summary>The button that lets the person make new
    /// imagery.</summary>
    public const string MakeASceneLabel = "Make a scene";

    /// <summary>
    /// The run, watching one watch: <paramref name="watch"/>
    /// supplies the sentence, the kept job, and the one stop;
    /// <paramref name="jobId"/> is the run's own job.
    /// <paramref name="goToPhotographs"/> is the beat's own
    /// door back, and <paramref name="makeAScene"/> its own to
    /// the new-scene surface.
    /// </summary>
    public CalletecCloudRunViewModel(
        ICalletecCloudTrainWatch watch,
        string jobId,
        IMotionSettings? motion = null,
        Action? goToPhotographs = null,
        Action? makeAScene = null)
    {
        ArgumentNullException.ThrowIfNull(watch);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        _watch = watch;
        _motion = motion;
        _goToPhotographs = goToPhotographs;
        _makeAScene = makeAScene;
        JobId = jobId;
        // Seeded before the first read because only the live branch of Read touches the name, so a
        // job that is already kept or ended still shows one.
        _likenessName = watch.WatchedLikenessName;
        // Subscribing and then reading at once means the view starts from the watch's current
        // state instead of waiting for its next change.
        _watch.PropertyChanged += OnWatchChanged;
        Read();
    }

    /// <summary>The run's job — the one the watch followed
    /// when the run was chosen.</summary>
    public string JobId { get; }

    /// <summary>The likeness's own name, as the watch
    /// names it.</summary>
    public string? LikenessName
    {
        get => _likenessName;
        private set => SetProperty(ref _likenessName, value);
    }

    /// <summary>Whether to settle the scene, as the motion
    /// settings say; false without them.</summary>
    public bool ReducedMotion => _motion?.ReducedMotion ?? false;

    /// <summary>The beat's one word — <see cref="TrainingWord"/>
    /// while the run goes on, then <see cref="TrainedWord"/>
    /// when a likeness came back or <see cref="EndedWord"/>
    /// when nothing did.</summary>
    public string StatusWord
    {
        get
        {
            // StatusWord has no backing field of its own, so Read has to raise its change
            // explicitly when the run ends.
            if (!_hasEnded)
            {
                return TrainingWord;
            }
            return _endedWithALikeness ? TrainedWord : EndedWord;
        }
    }

    /// <summary>The moving sentence, bound to the watch's own
    /// line or status. Null until there is a sentence to
    /// say.</summary>
    public string? Sentence
    {
        get => _sentence;
        private set => SetProperty(ref _sentence, value);
    }

    /// <summary>Whether anything is being said yet.</summary>
    public bool ShowsSentence => Sentence is not null;

    /// <summary>Whether the beat shows the started bar — true
    /// while the watch shows it for this run.</summary>
    public bool ShowsStartedBar
    {
        get => _showsStartedBar;
        private set => SetProperty(ref _showsStartedBar, value);
    }

    /// <summary>The started bar's words while
    /// <see cref="ShowsStartedBar"/> is true, as the watch
    /// gives them (null the rest of the time).</summary>
    public string? StartedBarMessage
    {
        get => _startedBarMessage;
        private set => SetProperty(ref _startedBarMessage, value);
    }

    /// <summary>Whether the run has met its end — the watch
    /// neither follows nor keeps this run's job any
    /// more.</summary>
    public bool HasEnded
    {
        get => _hasEnded;
        private set => SetProperty(ref _hasEnded, value);
    }

    /// <summary>Whether a finished run's job is still kept on
    /// this device. The run stays open until the person deals
    /// with it.</summary>
    public bool IsStillKept
    {
        get => _isStillKept;
        private set => SetProperty(ref _isStillKept, value);
    }

    /// <summary>Whether the beat offers the way back to the
    /// photographs — true once the run has ended or its job is
    /// still kept.</summary>
    public bool ShowsGoToPhotographs => HasEnded || IsStillKept;

    /// <summary>
    /// Whether <see cref="HasEnded"/> came with a likeness
    /// delivered — true, the result came back; false, the
    /// cloud ended without one.
    /// </summary>
    public bool EndedWithALikeness
    {
        get => _endedWithALikeness;
        private set
        {
            // SetProperty returns true only when the value actually changed, so Dawn is announced
            // only then.
            if (SetProperty(ref _endedWithALikeness, value))
            {
                OnPropertyChanged(nameof(Dawn));
            }
        }
    }

    /// <summary>
    /// The dawn rim — one once <see cref="EndedWithALikeness"/>,
    /// zero otherwise.
    /// </summary>
    public double Dawn => EndedWithALikeness ? 1.0 : 0.0;

    /// <summary>Whether the run can still be stopped, as the
    /// watch says.</summary>
    public bool CanStop
    {
        get => _canStop;
        private set => SetProperty(ref _canStop, value);
    }

    /// <summary>
    /// The toolkit does not re-check CanStop by itself; Read calls
    /// StopCommand.NotifyCanExecuteChanged after every update.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        // The watch's own command is checked again because CanStop reflects only the last read, so
        // the stop runs only when both still agree.
        if (_watch.StopWatchCommand.CanExecute(null))
        {
            _watch.StopWatchCommand.Execute(null);
        }
    }

    [RelayCommand]
    private void GoToPhotographs()
    {
        // With no callback supplied, the command still runs but does nothing.
        _goToPhotographs?.Invoke();
    }

    [RelayCommand]
    private void MakeAScene()
    {
        _makeAScene?.Invoke();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls are harmless; only the first one unsubscribes.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _watch.PropertyChanged -= OnWatchChanged;
    }

    private void OnWatchChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change triggers a full re-read; the sender and the property name are
        // ignored.
        Read();
    }

    /// <summary>Reads the watch again.</summary>
    public void ReadAgain()
    {
        // After Dispose or after the run has ended, this does nothing, because Read returns early.
        Read();
    }

    private void Read()
    {
        // Without this guard, a later change on the watch, such as it moving on to another job,
        // would overwrite the final word and sentence.
        if (_disposed || _hasEnded)
        {
            return;
        }

        // Ids are matched ordinally, and the watched case is checked first, so a job that is both
        // watched and kept counts as live.
        if (string.Equals(_watch.WatchedJobId, JobId, StringComparison.Ordinal))
        {
            // Cleared here so a job that goes from kept back to watched loses its kept state.
            IsStillKept = false;
            // If the watch drops the name, the earlier name is kept rather than cleared.
            LikenessName = _watch.WatchedLikenessName ?? LikenessName;
            ShowsStartedBar = _watch.ShowsStartedBar;
            // The started bar and the sentence exclude each other. With ShowsStartedBar true, the
            // message is shown and Sentence is null. With it false, Sentence is WatchLine, falling
            // back to WatchStatus when WatchLine is null.
            StartedBarMessage = _watch.ShowsStartedBar
                ? _watch.StartedBarMessage
                : null;
            Sentence = _watch.ShowsStartedBar
                ? null
                : (_watch.WatchLine ?? _watch.WatchStatus);
            CanStop = _watch.CanStopWatch;
        }
        else if (string.Equals(_watch.KeptJobId, JobId, StringComparison.Ordinal))
        {
            // A kept job can no longer be stopped and shows only the watch's status until the
            // person deals with it.
            ShowsStartedBar = false;
            StartedBarMessage = null;
            CanStop = false;
            Sentence = _watch.WatchStatus;
            IsStillKept = true;
        }
        else
        {
            // A job that is neither watched nor kept has ended; the watch's status becomes the
            // last sentence.
            ShowsStartedBar = false;
            StartedBarMessage = null;
            CanStop = false;
            Sentence = _watch.WatchStatus;
            IsStillKept = false;
            // Set before HasEnded so that, when StatusWord is raised below, it already reads
            // TrainedWord or EndedWord correctly.
            EndedWithALikeness = _watch.WatchDeliveredALikeness;
            HasEnded = true;
            // The beat word carries the same truth on the
            // same beat as the sentence.
            OnPropertyChanged(nameof(StatusWord));
        }

        // These derived properties have no setters of their own, so they are raised on every read
        // whichever branch ran.
        OnPropertyChanged(nameof(ShowsSentence));
        OnPropertyChanged(nameof(ShowsGoToPhotographs));
        StopCommand.NotifyCanExecuteChanged();
    }
}
