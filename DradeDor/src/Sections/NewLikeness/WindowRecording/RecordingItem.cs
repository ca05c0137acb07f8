/*
 * Models one saved recording as a list row: its fixed details, its frame tiles, and the single
 * status line the row shows. Line puts "Just recorded · " first when JustRecorded is set. It then
 * shows "Reading the frames" while IsReading is true, otherwise Failure if set, otherwise the
 * count text from Ticked, Frames.Count and Length. So a failure set while reading stays hidden
 * until IsReading goes false. JustRecorded, IsReading and Failure raise a change for Line
 * themselves. Ticking a tile or changing Frames does not, so that code must call Recount for the
 * row to update.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>One saved recording and the frames it holds.</summary>
public sealed partial class RecordingItem : ObservableObject
{
    /// <summary>
    /// VideoId is created once for each item, before this body runs, so every frame of one item
    /// shares the same id.
    /// </summary>
    internal RecordingItem(
        string title, string app, TimeSpan length, string folder)
    {
        Title = title;
        App = app;
        Length = length;
        Folder = folder;
    }

    /// <summary>The video id every frame of this recording is saved under.</summary>
    internal string VideoId { get; } = VideoFrameSource.NewVideoId();

    /// <summary>The recording's name.</summary>
    public string Title { get; }

    /// <summary>The app being recorded.</summary>
    public string App { get; }

    /// <summary>How long the recording lasted.</summary>
    internal TimeSpan Length { get; }

    /// <summary>The recording's own folder.</summary>
    internal string Folder { get; }

    /// <summary>The recording's sound file, for Preview.</summary>
    internal string? SoundPath { get; set; }

    /// <summary>The loudest moment in the recording's sound.</summary>
    internal double SoundPeak { get; set; }

    /// <summary>How many of the recording's frames carry an overlay on a person.</summary>
    internal int OverlayOnPerson { get; set; }

    /// <summary>How many of the recording's frames are ticked.</summary>
    public int Ticked => Frames.Count(f => f.IsTicked);

    /// <summary>One line saying what the recording holds and how to tell it apart.</summary>
    public string Line =>
        (JustRecorded ? "Just recorded · " : "")
        + (IsReading ? "Reading the frames"
        : (Failure ?? WindowRecordingCopy.RecordingLine(Ticked, Frames.Count, Length)));

    /// <summary>The recording's frames.</summary>
    public ObservableCollection<RecordedFrameTile> Frames { get; } = [];

    /// <summary>The tiles shown in Preview.</summary>
    public ObservableCollection<RecordedFrameTile> Preview { get; } = [];

    /// <summary>True while the row is expanded in Recordings.</summary>
    [ObservableProperty] private bool _isOpen;

    /// <summary>True when the recording was just recorded, so its row can say so.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Line))]
    private bool _justRecorded;

    /// <summary>
    /// True while a loaded recording's frames are still being read in.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Line))]
    private bool _isReading;

    /// <summary>
    /// The reason the recording's frames could not be loaded, so the row can say so
    /// where "Reading the frames" was.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Line))]
    private string? _failure;

    /// <summary>
    /// Both commands start as null and are assigned afterwards from inside the assembly, so they
    /// must be set before a view binds to them or runs them.
    /// </summary>
    public IRelayCommand RemoveCommand { get; internal set; } = null!;
    public IRelayCommand ToggleCommand { get; internal set; } = null!;

    /// <summary>Says the recording's frame count has changed.</summary>
    internal void Recount() => OnPropertyChanged(nameof(Line));
}
