/*
 * Gathers the sampled, people and cap counts for a frame source with its kept frames and left-out
 * summary.
 */
namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// OverlayCheck and Rejected default to null when omitted.
/// </summary>
public sealed record PipelineFramesResult(
    string Source,
    string Kind,
    int Sampled,
    int People,
    int Cap,
    IReadOnlyList<PipelineKeptFrame> Kept,
    PipelineFramesLeftOut LeftOut,
    string? OverlayCheck = null,
    IReadOnlyList<PipelineRejectedFrame>? Rejected = null);

/// <summary>
/// Person, Feature and Face default to null, and TextRemoved to false, unless given.
/// </summary>
public sealed record PipelineKeptFrame(
    string Path,
    string Source,
    long? TimeMs,
    string Frame,
    int? Person = null,
    IReadOnlyList<float>? Feature = null,
    IReadOnlyList<int>? Face = null,
    bool TextRemoved = false);
