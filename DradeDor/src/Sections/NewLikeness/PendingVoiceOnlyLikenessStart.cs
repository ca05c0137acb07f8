/*
 * A voice-only start that does nothing, used before a ceremony has a likeness: it reports that
 * voice can't be prepared, records no consent, ignores open requests, and one shared instance
 * serves every caller.
 */
using DradeDor.Likeness;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The prepare-voice action before a ceremony has its likeness — kept
/// on the likeness picker until the ceremony creates one to start from.
/// </summary>
public sealed class PendingVoiceOnlyLikenessStart : IVoiceOnlyLikenessStart
{
    /// <summary>
    /// The private constructor keeps Instance as the only object of this type.
    /// </summary>
    private PendingVoiceOnlyLikenessStart()
    {
    }

    /// <summary>Whether picking "Prepare voice" can do anything: no.</summary>
    public bool CanPrepareVoice => false;

    /// <summary>
    /// Records nothing: there is no ceremony yet to give consent to.
    /// </summary>
    public bool GiveConsent(LikenessIdentity likeness) => false;

    /// <summary>
    /// Does nothing: there is no ceremony yet to open the voice from.
    /// </summary>
    public void OpenVoice(LikenessIdentity likeness)
    {
    }

    /// <summary>The one instance every ceremony shares.</summary>
    public static PendingVoiceOnlyLikenessStart Instance { get; } = new();
}
