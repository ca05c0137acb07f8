/*
 * Adds the voice scope to a photographed record that still permits uploads. Add checks CanAdd
 * first and returns a copy, leaving the original record unchanged.
 */
namespace Calletec.Core.Consent;

/// <summary>
/// Who may be given the further consent a synthesised voice needs, now that a
/// synthesised voice is possible at all.
/// </summary>
public static class PicturedConsentVoiceScope
{
    /// <summary>True when this record may gain the voice scope.</summary>
    public static bool CanAdd(PicturedConsentRecord? record)
    {
        // A voice-only record is refused even when it would permit uploads.
        return PicturedConsentPolicy.PermitsUpload(record) &&
               !PicturedConsentPolicy.HasNoPhotographs(record);
    }

    /// <summary>
    /// The record with the voice scope added, refusing one that never
    /// permitted the rest.
    /// </summary>
    public static PicturedConsentRecord Add(
        PicturedConsentRecord? record, DateTimeOffset givenAtUtc)
    {
        // A null record throws here rather than reaching CanAdd, which would only report the
        // failure as a refusal.
        ArgumentNullException.ThrowIfNull(record);

        if (!CanAdd(record))
        {
            throw new InvalidOperationException(
                "This consent record cannot gain the voice scope.");
        }

        // The boxes are copied because a with expression would share the original list.
        List<string> boxes = [..record.BoxesTicked];
        // Adding the scope twice ticks voice only once, though the time and the voice wording
        // version are still overwritten.
        if (!boxes.Contains("voice", StringComparer.Ordinal))
        {
            boxes.Add("voice");
        }

        // The photographic clauses are untouched: their text has not changed, so
        // they are still answered by the wording the consent was given under.
        return record with
        {
            BoxesTicked = boxes,
            VoiceScopeGivenAtUtc = givenAtUtc,
            VoiceWordingVersion = "2026-11-30"
        };
    }
}
