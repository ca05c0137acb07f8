/*
 * Thrown when a sound device cannot be opened or stops; the message is worded for the user.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>A microphone, output or player could not be used; the message says why.</summary>
public sealed class SoundUnavailableException : Exception
{
    public SoundUnavailableException(string message) : base(message) { }

    public SoundUnavailableException(string message, Exception inner) : base(message, inner) { }
}
