/*
 * Starts a likeness of voice alone from the New likeness parts step.
 */
using DradeDor.Likeness;

namespace DradeDor.Sections.NewLikeness;

/// <summary>The "Prepare voice" action of a likeness made of its voice alone.</summary>
public interface IVoiceOnlyLikenessStart
{
    /// <summary>Whether there is a voice to prepare on this computer.</summary>
    bool CanPrepareVoice { get; }

    /// <summary>Records the consent for the likeness's voice; false when it is not given.</summary>
    bool GiveConsent(LikenessIdentity likeness);

    /// <summary>Opens the voice screen of the likeness.</summary>
    void OpenVoice(LikenessIdentity likeness);
}
