/*
 * Holds a case-insensitive set of video extensions and a check against it. Unlike the photograph
 * check, IsAccepted returns false for a null or empty path before calling Path.GetExtension.
 */
using System.Collections.Frozen;
using System.IO;

namespace Calletec.Core.Analysis;

/// <summary>
/// The video formats the workflow accepts. A separate allow-list rather than more entries in
/// PhotographFormats.Accepted, because a photograph means one image while a video means frames.
/// </summary>
public static class VideoFormats
{
    /// <summary>
    /// Each entry keeps its leading dot so that it matches what Path.GetExtension returns.
    /// </summary>
    public static IReadOnlySet<string> Accepted { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".webm", ".wmv"
    };

    /// <summary>
    /// Whether a path names something Calletec can treat as a video. Extension only; no content
    /// check behind this one.
    /// </summary>
    public static bool IsAccepted(string path) =>
        !string.IsNullOrEmpty(path) && Accepted.Contains(System.IO.Path.GetExtension(path));
}
