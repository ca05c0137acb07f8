/*
 * The screens of recording a window, in the order they are met, and the handles the kept area is
 * dragged by: its four sides, its four corners and its middle, which moves it whole.
 */
namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>Which screen of recording a window stands.</summary>
public enum WindowRecordingScreen
{
    /// <summary>Choosing the window and the area of it to keep.</summary>
    WindowAndArea,
    /// <summary>Recording.</summary>
    Recording,
    /// <summary>The recording is paused.</summary>
    Paused,
    /// <summary>The recordings made, with their frames.</summary>
    Recordings,
    /// <summary>One person's frames across the recordings.</summary>
    Person,
}

/// <summary>A handle of the kept area.</summary>
public enum AreaHandle
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Middle,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
}
