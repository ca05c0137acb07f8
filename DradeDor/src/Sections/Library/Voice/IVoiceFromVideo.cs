/*
 * Learns a likeness's voice from the sound of a recording (a video dropped on New likeness).
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>Has the voice of a likeness learnt from a recording.</summary>
public interface IVoiceFromVideo
{
    /// <summary>Reads the recording as the voice sample of the likeness.</summary>
    Task LearnAsync(string likenessId, string likenessName, string recording);
}
