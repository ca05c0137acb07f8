/*
 * Wraps one open window for the choosing step, and one recorded frame for the recordings step, as
 * observable objects the view binds to. WindowChoice passes the title, the application and the
 * minimised state straight through from the window it was built with, and derives Mark from them,
 * with minimised taking precedence over protected. RecordedFrameTile starts ticked and calls the
 * action it was given on every change of IsTicked, so the code that owns the tiles can count them
 * again after each flip.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Platform;
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// One open window, as the choosing step draws it: a miniature, its title, its
/// application and sometimes a mark — a window that is protected, or one that
/// is minimised.
/// </summary>
public sealed partial class WindowChoice : ObservableObject
{
    internal WindowChoice(CapturableWindow window)
    {
        Window = window;
    }

    /// <summary>
    /// Fixed at construction, so Title, App and IsMinimised never raise a change notice.
    /// </summary>
    internal CapturableWindow Window { get; }

    public string Title => Window.Title;

    public string App => Window.App;

    /// <summary>
    /// A minimised window is listed but cannot be chosen.
    /// </summary>
    public bool IsMinimised => Window.IsMinimised;

    public bool CanChoose => !IsMinimised;

    /// <summary>"Minimised", or "Protected", each where it applies.</summary>
    public string? Mark => IsMinimised
        ? WindowRecordingCopy.Minimised
        : IsProtected ? WindowRecordingCopy.Protected : null;

    /// <summary>
    /// Mark is computed from this field, so a change here also raises a change notice for Mark, and
    /// a bound label picks up "Protected" at once.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Mark))]
    private bool _isProtected;

    /// <summary>The window's picture, as drawn on its tile.</summary>
    [ObservableProperty]
    private Bitmap? _picture;

    [ObservableProperty]
    private bool _isChosen;

    internal CapturedFrame? Still { get; set; }

    internal KeptArea? Moving { get; set; }

    internal KeptArea? LastArea { get; set; }

    internal bool LooksBlack { get; set; }

    internal bool MotionRead { get; set; }
}

/// <summary>
/// One frame that was recorded, as the recordings step draws it: its
/// picture, and whether the person keeps it.
/// </summary>
public sealed partial class RecordedFrameTile : ObservableObject
{
    private readonly Action _changed;

    internal RecordedFrameTile(RecordedFrame frame, Action changed)
    {
        Frame = frame;
        // This must be assigned before IsTicked is set: going from false to true runs
        // OnIsTickedChanged, which calls this action once during construction.
        _changed = changed;
        // Every frame starts kept.
        IsTicked = true;
    }

    internal RecordedFrame Frame { get; }

    [ObservableProperty]
    private Bitmap? _picture;

    /// <summary>
    /// The tile's name — "Frame at 02:10.50", the time the frame was taken at,
    /// or "Frame" and the frame's own name when that time is not known.
    /// </summary>
    public string Name => Frame.AtMilliseconds is { } at
        ? "Frame at " + WindowRecordingCopy.FrameClock(TimeSpan.FromMilliseconds(at))
        : "Frame " + Frame.Frame;

    [ObservableProperty]
    private bool _isTicked;

    /// <summary>
    /// The person the frame is identified as, for grouping.
    /// </summary>
    internal int Person { get; set; }

    /// <summary>
    /// Generated as a command the tile binds to; each flip goes through the IsTicked setter and so
    /// reaches the change action.
    /// </summary>
    [RelayCommand]
    private void Flip() => IsTicked = !IsTicked;

    /// <summary>
    /// Runs on every actual change of the value, whether it comes from Flip, from the constructor
    /// or from a binding.
    /// </summary>
    partial void OnIsTickedChanged(bool value) => _changed();
}
