/*
 * Builds the consent record for a likeness made from a voice alone, once the arguments and the age
 * standing have been checked. The person named is also the model, the wording version is fixed,
 * and training is always recorded on this computer.
 */
using Calletec.Core.Safeguards;

namespace Calletec.Core.Consent;

/// <summary>
/// Consent to a likeness of a person that was never photographed: the voice,
/// and nothing of the face.
/// </summary>
/// <remarks>
/// Kept apart from the photographed record rather than added to it, because
/// the two promise different things about what becomes of a person's image.
/// </remarks>
public static class VoiceOnlyConsent
{
    /// <summary>
    /// The record for a voice-only likeness, taken at the moment the person
    /// whose voice this is has signed for it.
    /// </summary>
    /// <remarks>
    /// Refuses when the age standing carries a refusal message.
    /// </remarks>
    public static PicturedConsentRecord Give(
        string likenessId,
        string modelName,
        IReadOnlyList<string> boxesTicked,
        DateTimeOffset recordedAtUtc,
        WelcomeAgeStanding standing)
    {
        // Null, empty or whitespace identifiers and names throw before any record is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelName);
        // The ticked boxes are copied into a new list when the record is built, so later changes
        // to the caller's list do not reach the record.
        ArgumentNullException.ThrowIfNull(boxesTicked);
        ArgumentNullException.ThrowIfNull(standing);

        // Any non-null refusal message stops the consent, and its text becomes the exception's
        // message.
        if (standing.RefusalMessage is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }

        // The maker of a voice-only likeness is its subject: there is no other
        // person to have spoken to about it first, which is what the age
        // standing account is about everywhere else. The consent is the
        // maker's own, so the name is saved as they wrote it.
        return new PicturedConsentRecord(
            LikenessId: likenessId,
            PersonPictured: modelName,
            ModelName: modelName,
            WordingVersion: "2026-11-27-voice-only",
            BoxesTicked: [..boxesTicked],
            RecordedAtUtc: recordedAtUtc,
            TrainedAt: PicturedTrainingPlace.ThisComputer);
    }
}
