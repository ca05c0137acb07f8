/*
 * Reads the voice gate for one likeness.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>Whether a likeness may speak, and if not, what stands in the way.</summary>
public interface IVoiceAvailability
{
    /// <summary>Reads the gate afresh for the likeness of this id.</summary>
    VoiceGateReading Read(string likenessId);
}
