using DradeDor.Platform;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// Where the recorder is.
/// </summary>
internal enum RecorderTickKind
{
    /// <summary>The window went away, so the recording ended.</summary>
    Closed,

    /// <summary>No new frame arrived since the last poll.</summary>
    Nothing,

    /// <summary>The window changed size, so the kept area no longer fits it.</summary>
    Resized,

    /// <summary>The window's frames come through black: it protects what it shows.</summary>
    Protected,

    /// <summary>A frame was kept.</summary>
    Kept,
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
