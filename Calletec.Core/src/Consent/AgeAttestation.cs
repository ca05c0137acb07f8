/*
 * Builds and reads records of an adult overruling refused age readings of photographs. For keeps
 * only a decision's refusals under the refusal line, cleans the attester name, rejects anything
 * holding '@', and returns null when nothing qualifies. CoveredSha256 walks stored records, skips
 * incomplete ones and malformed digests, and gathers the rest lower-cased into one set, so a
 * caller can check an image before screening it again. The only link between them is the record
 * shape: For produces what CoveredSha256 reads.
 */
using Calletec.Core.Safeguards;

namespace Calletec.Core.Consent;

/// <summary>
/// The time at which an attestation was taken.
/// </summary>
public sealed record WelcomeAttestation(DateTimeOffset AttestedAtUtc);

/// <summary>
/// One reading under the refusal line that was overruled, with the SHA-256 of the exact
/// bytes of the image the caller read.
/// </summary>
/// <param name="ContentSha256">
/// The SHA-256 of the exact bytes of the image the caller read.
/// </param>
/// <param name="RefusedReadingYears">
/// The youngest clear age the caller read in it, in years, or <see langword="null"/> when it
/// could not say.
/// </param>
public sealed record AttestedPhotograph(string ContentSha256, double? RefusedReadingYears);

/// <summary>
/// The record of who attested that the readings of a set of photographs were overruled.
/// The record is kept beside the claim and never written into it.
/// </summary>
/// <param name="AttestedBy">
/// The account id or licence the attester is, never an email: a record about who put an age
/// on a photograph must not say where that person can be reached.
/// </param>
/// <param name="AttestedAtUtc">When the attestation was taken, in UTC.</param>
/// <param name="Photographs">Every photograph it covers, in the order it was attested.</param>
/// <param name="CopyVersion">
/// The version of the text a person was shown.
/// </param>
public sealed record AgeAttestationRecord(
    string AttestedBy,
    DateTimeOffset AttestedAtUtc,
    IReadOnlyList<AttestedPhotograph> Photographs,
    string CopyVersion)
{
    /// <summary>
    /// The wording a caller writes when the attester declined to say who they are.
    /// </summary>
    public const string Unlicensed = "unlicensed";

    /// <summary>
    /// Turns a caller's weighing of <b>this image's own</b> reading of the ages into the
    /// record of who overruled it.
    /// </summary>
    /// <param name="decision">
    /// The result of reading this image. Only the refused photographs whose reason is
    /// <see cref="AgeScreenReason.UnderTheRefusalLine"/> are attested as overruled.
    /// </param>
    /// <param name="attestedBy">
    /// The account id or licence the attester is. A blank value becomes
    /// <see cref="Unlicensed"/>. Never an email — see <see cref="AttestedBy"/>.
    /// </param>
    /// <param name="atUtc">When the attestation was taken.</param>
    /// <returns>
    /// The record to store beside the claim, or <see langword="null"/> when there is nothing
    /// below the refusal line to overrule.
    /// </returns>
    public static AgeAttestationRecord? For(AgeScreenDecision decision, string attestedBy, DateTimeOffset atUtc)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // Refusals for any other reason are dropped, and the kept ones stay in the decision's
        // order; ToArray fixes the list so the length check and the stored record see the same
        // photographs.
        AttestedPhotograph[] photographs = decision.Refused
            .Where(outcome => outcome.Reason == AgeScreenReason.UnderTheRefusalLine)
            .Select(outcome => new AttestedPhotograph(outcome.ContentSha256, outcome.YoungestClearAgeYears))
            .ToArray();

        // Returning null rather than an empty record means a caller has nothing to store when no
        // refusal was under the line.
        if (photographs.Length == 0)
        {
            return null;
        }

        // A blank or whitespace name becomes Unlicensed, and any other name is trimmed, so "
        // lic-42 " becomes "lic-42"; because this runs first, an empty name never reaches the '@'
        // check.
        string whoAttested = string.IsNullOrWhiteSpace(attestedBy) ? Unlicensed : attestedBy.Trim();
        if (whoAttested.Contains('@', StringComparison.Ordinal))
        {
            // An attestation names a licence or account id. Anything written into it becomes
            // personal data inside the safeguarding record, for the life of the record.
            throw new ArgumentException(
                "An attestation names a licence or account id, never an email.",
                nameof(attestedBy));
        }

        // Every record made here carries this same copy version, which is never blank, so it
        // passes the copy version check in CoveredSha256.
        return new AgeAttestationRecord(whoAttested, atUtc, photographs, "2026-11-03");
    }
}

/// <summary>Reads over a set of attestation records.</summary>
public static class AgeAttestations
{
    /// <summary>
    /// The SHA-256 of every photograph some record in <paramref name="records"/> attests the
    /// reading of was overruled, so a caller about to screen a photograph can ask first whether
    /// that exact image has been signed off.
    /// </summary>
    /// <param name="records">
    /// Every record the caller holds; each names the bytes it covers via their SHA-256, read
    /// ignoring case. A record with nothing to say — no attester, no copy version, no
    /// photographs — covers nothing.
    /// </param>
    /// <returns>
    /// The covered digests, lower-case.
    /// </returns>
    public static IReadOnlySet<string> CoveredSha256(IEnumerable<AgeAttestationRecord> records)
    {
        // A null sequence throws, but null records inside it are only skipped.
        ArgumentNullException.ThrowIfNull(records);

        // Ordinal comparison is enough because each digest is lower-cased before Add, so "AB…" and
        // "ab…" collapse into one entry.
        var covered = new HashSet<string>(StringComparer.Ordinal);
        foreach (AgeAttestationRecord? record in records)
        {
            // These fields are checked for null and blank even though their types are
            // non-nullable; a record failing any check contributes none of its photographs, even
            // ones with well-formed digests.
            if (record is null || string.IsNullOrWhiteSpace(record.AttestedBy)
                || string.IsNullOrWhiteSpace(record.CopyVersion) || record.Photographs is null)
            {
                continue;
            }

            foreach (AttestedPhotograph? photo in record.Photographs)
            {
                string? digest = photo?.ContentSha256;
                // A digest must be exactly 64 ASCII hex characters, the hex length of a SHA-256; a
                // null photograph, a 63-character string or one with a 'g' is skipped.
                if (digest is not { Length: 64 } || !digest.All(char.IsAsciiHexDigit))
                {
                    continue;
                }

                // Invariant lower-casing keeps the result independent of the current culture, and
                // a digest attested in several records is stored once.
                covered.Add(digest.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // The result is empty, never null, when no record qualifies.
        return covered;
    }
}
