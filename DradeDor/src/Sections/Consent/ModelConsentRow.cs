/*
 * Immutable display row for one model's consent state. Its computed labels turn the status, the
 * timestamps and the training place into list text. Each label falls back to a neutral value, or
 * to null, when the status or its matching timestamp is absent.
 */
using TrainingPlace = Calletec.Core.Consent.PicturedTrainingPlace;

namespace DradeDor.Sections.Consent;

public sealed record ModelConsentRow(string ModelName, string PersonPictured, PicturedConsentStatus Consent, TrainingPlace TrainedAt, string? LikenessId = null, DateTimeOffset? GivenAtUtc = null, DateTimeOffset? WithdrawnAtUtc = null, string? FacePath = null, bool CoversVoice = false)
{
    /// <summary>
    /// Voice coverage shows only while consent is given. A withdrawn row hides it even when
    /// CoversVoice is still true.
    /// </summary>
    public string? VoiceLabel => CoversVoice && Consent == PicturedConsentStatus.Given ? "Covers voice" : null;

    public string ConsentLabel => Consent switch
    {
        PicturedConsentStatus.Given => "Consent given",
        PicturedConsentStatus.Withdrawn => "Consent withdrawn",
        _ => "Consent not recorded",
    };

    /// <summary>
    /// The date always matches the status. A Given row with no GivenAtUtc yields null and never
    /// falls back to the withdrawal time.
    /// </summary>
    public string? ConsentDateLabel => Consent switch
    {
        PicturedConsentStatus.Given when GivenAtUtc is { } given => ConsentCopy.ConsentStamp(given),
        PicturedConsentStatus.Withdrawn when WithdrawnAtUtc is { } withdrawn => ConsentCopy.ConsentStamp(withdrawn),
        _ => null,
    };

    public string TrainedAtLabel => TrainedAt switch
    {
        TrainingPlace.Cloud => "Calletec Cloud",
        _ => "This computer",
    };
}
