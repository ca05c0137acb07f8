/*
 * Sorts age-screen outcomes for a photograph set into refused, unconfirmed and attested lists, and
 * owns the text around that decision: the run parameter listing operator-confirmed photographs,
 * and the stop messages. FormatConfirmed writes the parameter and ParseConfirmed reads it back as
 * a set of lower-case digests. Decide then checks each outcome's ContentSha256 against that set
 * and against any attested digests. RefusedMessage and ConfirmMessage build messages from one
 * prefix and a count. IsRefusalMessage recognises a message only by rebuilding it through the same
 * Compose, so the wording lives in one place.
 */
using System.Globalization;
using Calletec.Core.Consent;

namespace Calletec.Core.Safeguards;

/// <summary>
/// Whether a run's preflight stops on the age screen's uncertainty, and how a
/// person lets it through — kept in one place so that the saying and the remedy
/// cannot disagree.
///
/// <para>Uncertainty never becomes a minor: a <see cref="AgeScreenVerdict.Confirm"/>
/// verdict blocks training exactly as a refusal does. The two remedies differ. A
/// refusal's remedy is to remove the photographs from the set; no confirmation
/// reaches it. Uncertainty is a call the person may answer, and the answer is a
/// confirmation of one photograph's bytes, named in
/// <see cref="ConfirmedPhotographsParameter"/>.</para>
///
/// <para>An inference-only likeness — one trained on no photographs — is not decided
/// by the screen: <see cref="DecideWithoutPhotographs"/> weighs the welcome
/// attestation it is made under instead.</para>
/// </summary>
public static class AgeScreenGate
{
    /// <summary>
    /// The run parameter that names the photographs the operator has confirmed show
    /// someone over 18.
    /// </summary>
    /// <remarks>
    /// The photographs go on <b>one comma-separated value</b>, never on the
    /// repetition <c>option=a option=b</c>. The values are bare SHA-256s, so no
    /// separator shape is needed.
    /// </remarks>
    public const string ConfirmedPhotographsParameter = "ageConfirmedPhotographs";

    /// <summary>Prefixed to both messages, so <see cref="IsRefusalMessage"/> can tell
    /// this stop from another preflight failure.</summary>
    private const string Prefix = "Training did not start. ";

    /// <summary>
    /// Each fragment starts with a space because Compose places the count between the prefix and
    /// the fragment, giving for example "Training did not start. 2 photographs may show someone
    /// under 18, …".
    /// </summary>
    private const string RefusedOne = " photograph may show someone under 18, so Calletec will not train on it. "
        + "Remove it from the set, then start the run.";

    private const string RefusedMany = " photographs may show someone under 18, so Calletec will not train on them. "
        + "Remove them from the set, then start the run.";

    /// <summary>
    /// The confirm pair follows the refusal pair's shape, so IsRefusalMessage can rebuild either
    /// one from the same count.
    /// </summary>
    private const string ConfirmOne = " photograph needs you to confirm that the person pictured is over 18 "
        + "before it can be trained on.";

    private const string ConfirmMany = " photographs need you to confirm that the person pictured is over 18 "
        + "before they can be trained on.";

    /// <summary>The refusal for a likeness made with no photographs when no welcome
    /// attestation is on record.</summary>
    public const string NoWelcomeAttestationRefusal =
        "Calletec makes a likeness with no photographs only after you have given the "
        + "attestation it asks for when it is set up, and this computer holds no "
        + "record of it.";

    /// <summary>No photograph attested over the age limit: the default for a run
    /// that names none.</summary>
    private static readonly IReadOnlySet<string> NoAttestations =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// What one set's screening allows, as data.
    /// </summary>
    /// <param name="outcomes">Every photograph screened, in set order.</param>
    /// <param name="confirmedSha256">
    /// The <see cref="AgeScreenOutcome.ContentSha256"/> of each photograph the operator
    /// has confirmed is over 18. A confirmation names a photograph's exact bytes, so
    /// any edit to the photograph after the screen ran voids it.
    /// </param>
    public static AgeScreenDecision Decide(
        IReadOnlyList<AgeScreenOutcome> outcomes,
        IReadOnlySet<string> confirmedSha256) =>
        Decide(outcomes, confirmedSha256, NoAttestations);

    /// <summary>
    /// What one set's screening allows, as data, with the photographs whose person
    /// was attested to be over 18.
    /// </summary>
    /// <param name="attestedSha256">
    /// The <see cref="AgeScreenOutcome.ContentSha256"/> of each photograph whose person
    /// was attested to be over 18. A photograph refused for being under the refusal
    /// line is listed as attested rather than refused when it is named here; a
    /// refusal for any other reason stands.
    /// </param>
    public static AgeScreenDecision Decide(
        IReadOnlyList<AgeScreenOutcome> outcomes,
        IReadOnlySet<string> confirmedSha256,
        IReadOnlySet<string> attestedSha256)
    {
        ArgumentNullException.ThrowIfNull(outcomes);
        ArgumentNullException.ThrowIfNull(confirmedSha256);
        ArgumentNullException.ThrowIfNull(attestedSha256);

        // Photographs that fit none of the three lists, such as those that passed or were
        // confirmed, are not listed at all.
        var refused = new List<AgeScreenOutcome>();
        var unsure = new List<AgeScreenOutcome>();
        var attested = new List<AgeScreenOutcome>();

        foreach (var outcome in outcomes)
        {
            switch (outcome.Verdict)
            {
                // This guarded case must stay above the plain Refused case. A switch takes the
                // first case that matches, so if it moved below, attested photographs would land
                // in refused. Only an UnderTheRefusalLine refusal can be lifted by attestation.
                case AgeScreenVerdict.Refused
                when outcome.Reason == AgeScreenReason.UnderTheRefusalLine
                    && attestedSha256.Contains(outcome.ContentSha256):
                    attested.Add(outcome);
                    break;

                case AgeScreenVerdict.Refused:
                    refused.Add(outcome);
                    break;

                // A Confirm verdict whose digest was confirmed matches no case and is dropped, as
                // is every other verdict. The lookup follows the given set's comparer, so an
                // ordinal set matches only digests written in the same case.
                case AgeScreenVerdict.Confirm when !confirmedSha256.Contains(outcome.ContentSha256):
                    unsure.Add(outcome);
                    break;
            }
        }

        // The whole outcome list goes through unchanged; Attested is set in an initializer rather
        // than through the constructor.
        return new AgeScreenDecision(outcomes, refused, unsure) { Attested = attested };
    }

    /// <summary>
    /// The standing of a likeness made with no photographs under the given welcome
    /// attestation.
    /// </summary>
    public static WelcomeAgeStanding DecideWithoutPhotographs(WelcomeAttestation welcome)
        => new(welcome);

    /// <summary>
    /// Reads a run's confirmation parameter: the photograph identities (bare SHA-256s)
    /// joined with commas, in any order, any case, whitespace around each removed.
    /// Anything ill-formed — and an absent parameter — is fewer confirmations, never
    /// more: an entry that is not a 64-character hex digest is ignored rather than
    /// treated as malformed.
    /// </summary>
    public static IReadOnlySet<string> ParseConfirmed(string? value)
    {
        var confirmations = new HashSet<string>(StringComparer.Ordinal);
        // Null, empty or whitespace input gives an empty set, the same as no confirmations.
        if (string.IsNullOrWhiteSpace(value))
        {
            return confirmations;
        }

        // Empty pieces from doubled or trailing commas are dropped and each piece is trimmed, so
        // "a, ,b" yields two entries.
        foreach (var entry in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (entry.Length == 64 && entry.All(char.IsAsciiHexDigit))
            {
                // Lower-casing merges case variants: two entries that differ only in case leave a
                // set of one.
                confirmations.Add(entry.ToLowerInvariant());
            }
        }

        return confirmations;
    }

    /// <summary>
    /// The parameter value confirming the given photographs, ordered so that the same
    /// photographs always give the same value. Null for none, which means no parameter
    /// at all rather than an empty one.
    /// </summary>
    /// <exception cref="ArgumentException">An element is not a 64-character hex digest.</exception>
    public static string? FormatConfirmed(IEnumerable<string> confirmedSha256)
    {
        ArgumentNullException.ThrowIfNull(confirmedSha256);

        // A sorted ordinal set removes duplicates and fixes the order, so the same photographs in
        // any order or case give the same string.
        var format = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var sha256 in confirmedSha256)
        {
            // Unlike ParseConfirmed, which quietly drops bad entries, this throws on the first bad
            // one, a null element included.
            if (sha256 is null || sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
            {
                throw new ArgumentException(
                    "A confirmation names a photograph by its 64-character SHA-256.",
                    nameof(confirmedSha256));
            }

            format.Add(sha256.ToLowerInvariant());
        }

        // Empty input gives null rather than "", and ParseConfirmed reads an absent parameter as
        // no confirmations.
        return format.Count == 0 ? null : string.Join(',', format);
    }

    /// <summary>The message for a set in which the screen read someone as under 18,
    /// so that item refuses. <paramref name="count"/> is how many did.</summary>
    public static string RefusedMessage(int count) => Compose(count, RefusedOne, RefusedMany);

    /// <summary>The message for a set in which someone's age could not be read, asking
    /// the operator to confirm that the person pictured is over 18.</summary>
    public static string ConfirmMessage(int count) => Compose(count, ConfirmOne, ConfirmMany);

    /// <summary>Whether a message is one of the age screen's stops, for a caller that
    /// mistakes a whole preflight rejection for the run's own failure.</summary>
    /// <remarks>
    /// Matched on the exact shape this type writes — the fixed prefix, decimal digits,
    /// no leading zero — not on the prefix alone, so another failure reported with the
    /// same prefix is not folded into the age safeguard. A count that cannot be parsed
    /// is "no".
    /// </remarks>
    public static bool IsRefusalMessage(string? message)
    {
        // A null message, or one without the exact prefix, is rejected at once.
        if (message is null || !message.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Scans only the run of ASCII digits right after the prefix. No digits leaves an empty
        // span, which TryParse rejects. NumberStyles.None refuses signs and spaces. A leading-zero
        // count such as "03" parses to 3, but the rebuilt "3 …" text differs, so it still fails.
        var end = Prefix.Length;
        while (end < message.Length && message[end] is >= '0' and <= '9')
        {
            end++;
        }

        // Anything beyond the representable range is just "no".
        if (!int.TryParse(
                message.AsSpan(Prefix.Length, end - Prefix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var count)
            || count < 1)
        {
            // The count < 1 check also keeps the rebuild below from calling Compose with zero,
            // which would throw.
            return false;
        }

        // Reconstructed rather than pattern-matched: the helper owns the exact
        // wording, so editing it cannot leave this probe matching stale text.
        return string.Equals(message, RefusedMessage(count), StringComparison.Ordinal)
            || string.Equals(message, ConfirmMessage(count), StringComparison.Ordinal);
    }

    private static string Compose(int count, string one, string many)
    {
        // Counts below one throw, so every message names at least one photograph.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);

        // The invariant culture keeps the digits ASCII, which the digit scan in IsRefusalMessage
        // relies on. A count of 1 picks the singular fragment and anything higher the plural.
        return Prefix
            + count.ToString(CultureInfo.InvariantCulture)
            + (count == 1 ? one : many);
    }
}
