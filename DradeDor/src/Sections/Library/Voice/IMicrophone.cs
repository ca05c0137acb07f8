/*
 * The computer's microphone, as the voice screen uses it.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>The microphone a sample is read on.</summary>
public interface IMicrophone
{
    /// <summary>The default microphone's name, or <c>null</c> when none is known.</summary>
    string? DeviceName { get; }

    /// <summary>Raised when microphones come, go or change.</summary>
    event EventHandler? DevicesChanged;

    /// <summary>Starts capturing, into a WAV file at <paramref name="wavPath"/>, or only as a
    /// level when it is <c>null</c>. Throws <see cref="SoundUnavailableException"/>.</summary>
    ISoundCapture Open(string? wavPath);
}
