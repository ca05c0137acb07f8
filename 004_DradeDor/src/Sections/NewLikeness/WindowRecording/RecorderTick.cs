using DradeDor.Platform;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// Where the recorder is.
/// </summary>
internal enum RecorderTickKind
{
    /// <summary>No recording is running.</summary>
    Waiting,

    /// <summary>The window changed size, so no frame could be taken.</summary>
    Resizing,

    /// <summary>A frame was taken.</summary>
    Frame,
}

/// <summary>
/// What one poll of the recorder found, and what the screen draws from it.
/// </summary>
/// <param name="Kind"><see cref="RecorderTickKind"/>.</param>
/// <param name="Window">
/// What is seen of the window, or <see langword="null"/> when there is
/// no frame to show.
/// </param>
/// <param name="Cut">
/// The kept area, or <see langword="null"/> when there is none.
/// </param>
/// <param name="Path">
/// The path of the kept frame, or <see langword="null"/>.
/// </param>
/// <param name="At">How much of the recording this is.</param>
internal sealed record RecorderTick(
    RecorderTickKind Kind,
    CapturedFrame? Window,
    CapturedFrame? Cut,
    string? Path,
    TimeSpan At);
