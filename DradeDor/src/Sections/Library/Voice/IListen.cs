/*
 * Listens to what this computer plays, into a WAV file.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>Captures this computer's sound output.</summary>
public interface IListen
{
    /// <summary>Starts listening into <paramref name="wavPath"/>. Throws
    /// <see cref="SoundUnavailableException"/> when it cannot.</summary>
    ISoundCapture Start(string wavPath);
}
