/*
 * The voice screen's top-level states, the two ways of giving a sample, the steps of using a
 * recording, the kinds of recording read, and the states of a read-sentence take.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>What the voice screen shows as a whole.</summary>
public enum VoiceMode
{
    /// <summary>The gate is shut; only its message shows.</summary>
    Message,
    /// <summary>A sample is being given.</summary>
    Sample,
    /// <summary>The sample is being prepared on the worker.</summary>
    Preparing,
    /// <summary>The voice is ready and nothing has been spoken yet.</summary>
    Speak,
    /// <summary>The voice is ready and lines have been spoken.</summary>
    Spoken,
}
