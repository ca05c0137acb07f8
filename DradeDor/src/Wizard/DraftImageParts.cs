/*
 * Two small values a draft photograph carries: the owner's own ruling on it (kept, dropped, or
 * left to the evaluation), and the video frame it was taken from when it came out of a recording.
 */
namespace DradeDor.Wizard;

/// <summary>What the owner ruled for a photograph; Unset leaves it to the evaluation.</summary>
public enum OwnerChoice
{
    Unset,
    Kept,
    Dropped,
}

/// <summary>
/// The recording a photograph was taken from: the video's name, the position and frame in it, and
/// the id that tells two recordings of the same name apart.
/// </summary>
public sealed record VideoFrameSource(string Video, long? AtMilliseconds, string? Frame, string? VideoId = null)
{
    /// <summary>A fresh id for one recording.</summary>
    public static string NewVideoId() => Guid.NewGuid().ToString("N");
}

/// <summary>Why an interrupted draft was set aside rather than resumed.</summary>
public enum DraftSetAsideReason
{
    /// <summary>Its file could not be read.</summary>
    Unreadable,
    /// <summary>It was written by a version this one cannot open.</summary>
    Unopened,
    /// <summary>It holds another set of photographs than the one being resumed.</summary>
    AnotherSet,
}
