/*
 * Models one detected person as a choosable row. The index, name and videos text are fixed when
 * the row is built. Faces is filled afterwards. FramesLine and IsChosen raise change notices so
 * the view can follow them.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// One person found in a recording, with some of their faces and a line on the frames
/// they were in.
/// </summary>
public sealed partial class PersonRow : ObservableObject
{
    internal PersonRow(int index, string name, string videos)
    {
        Index = index;
        Name = name;
        Videos = videos;
    }

    /// <summary>The person's number.</summary>
    internal int Index { get; }

    /// <summary>The person's name.</summary>
    public string Name { get; }

    /// <summary>The videos the person was seen in.</summary>
    public string Videos { get; }

    /// <summary>Faces of the person.</summary>
    public ObservableCollection<Bitmap> Faces { get; } = [];

    /// <summary>The line on how many frames the person was in.</summary>
    [ObservableProperty] private string _framesLine = string.Empty;

    /// <summary>True for the chosen person.</summary>
    [ObservableProperty] private bool _isChosen;

    /// <summary>
    /// Starts as null and is assigned afterwards from inside the assembly, so it must be set before
    /// a view binds to it.
    /// </summary>
    public IRelayCommand ChooseCommand { get; internal set; } = null!;
}
