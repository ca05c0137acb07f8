namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// One frame a person-restricted run refused, and the reason, as the tool wrote it.
/// </summary>
/// <param name="Source">The file that held the frame. Empty for a camera frame, which is never stored.</param>
/// <param name="TimeMs">The frame's time in the video, or <see langword="null"/> for a still.</param>
/// <param name="Frame">A path of the same machine that exported it; never a thumbnail and never the frame's own bytes.</param>
/// <param name="Reason">Why the frame was left out: <see cref="OverlayOnPerson"/> or <see cref="OverlayCheckFailed"/>.</param>
public sealed record PipelineRejectedFrame(string Source, long? TimeMs, string Frame, string Reason)
{
    /// <summary>The frame carried a name, date or serial written over the picture.</summary>
    public const string OverlayOnPerson = "overlay-on-person";

    /// <summary>The frame could not be read on its own, so it could not be cleared.</summary>
    public const string OverlayCheckFailed = "overlay-check-failed";
}
