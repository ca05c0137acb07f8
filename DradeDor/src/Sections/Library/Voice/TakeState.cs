/*
 * The states of one read-sentence take on the voice screen.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>Where the read-sentence take stands.</summary>
public enum TakeState
{
    /// <summary>Ready to record; the meter moves.</summary>
    Ready,
    /// <summary>Recording.</summary>
    Recording,
    /// <summary>The take passed and can be prepared.</summary>
    Passed,
    /// <summary>The take was refused (too short, too long, silent).</summary>
    Refused,
    /// <summary>No microphone could be opened.</summary>
    NoMicrophone,
}
