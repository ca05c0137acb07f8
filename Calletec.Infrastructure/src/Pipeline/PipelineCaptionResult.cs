/*
 * Carries the caption style and one caption entry per image path.
 */
namespace Calletec.Infrastructure.Pipeline;

public sealed record PipelineCaptionResult(
    string Style,
    IReadOnlyList<CaptionEntry> Captions);

public sealed record CaptionEntry(
    string Path,
    string Caption,
    string? SidecarPath);
