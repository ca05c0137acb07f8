/*
 * What kind of recording the voice screen reads, for the words that name it.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>Where the recording being read came from.</summary>
public enum RecordingKind
{
    /// <summary>An audio file that was picked.</summary>
    Audio,
    /// <summary>A video file that was picked.</summary>
    Video,
    /// <summary>What this computer played, listened to.</summary>
    Listened,
}
