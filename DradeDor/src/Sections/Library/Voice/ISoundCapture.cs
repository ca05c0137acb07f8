/*
 * One live capture from a microphone or from what this computer plays.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>A capture in progress.</summary>
public interface ISoundCapture : IDisposable
{
    /// <summary>What has been recorded so far.</summary>
    TimeSpan Elapsed { get; }

    /// <summary>The present level, from 0 (silence) to 1 (full).</summary>
    double Level { get; }

    /// <summary>The loudest frame so far, from 0 to 1.</summary>
    double Peak { get; }

    /// <summary>Stops and returns the take, or <c>null</c> when no file was asked for.</summary>
    SoundTake? Finish();
}
