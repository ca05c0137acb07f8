/*
 * Plays a take, a sample or a spoken line.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>Plays sound files on this computer's output.</summary>
public interface ISoundPlayer
{
    /// <summary>Whether there is an output to play on.</summary>
    bool CanPlay { get; }

    /// <summary>Whether something is playing.</summary>
    bool IsPlaying { get; }

    /// <summary>How far the present playback has got.</summary>
    TimeSpan Position { get; }

    /// <summary>Raised when a playback ends by itself or is halted.</summary>
    event EventHandler? Ended;

    /// <summary>Plays the file from <paramref name="start"/>, for <paramref name="length"/> or to
    /// its end. Throws <see cref="SoundUnavailableException"/> when it cannot.</summary>
    void Play(string path, TimeSpan start = default, TimeSpan? length = null);

    /// <summary>Stops whatever plays.</summary>
    void Halt();
}
