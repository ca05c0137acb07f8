namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// How many frames a run refused, one count per reason, as counts rather than as frames.
/// </summary>
public sealed record PipelineFramesLeftOut(
    int NoFace,
    int Soft,
    int NearCopy,
    int Unidentified,
    int OtherPeople,
    int OverCap,
    int Unreadable = 0,
    int OverlayOnPerson = 0,
    int OverlayCheckFailed = 0);
