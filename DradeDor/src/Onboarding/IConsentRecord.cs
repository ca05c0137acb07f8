/*
 * Describes the stored age-consent attestation: when it was made, which wording it agreed to, and
 * whether it covers a required wording version.
 */
namespace DradeDor.Onboarding;

using Calletec.Core.Consent;

/// <summary>
/// Coverage needs both a timestamp and a stored version at or above the one asked for: version 3
/// covers 2, while version 1 or a missing version does not.
/// </summary>
public interface IConsentRecord
{
    DateTimeOffset? AttestedAtUtc { get; }

    /// <summary>
    /// When this account's attestation was first recorded, as opposed to the latest attempt.
    /// </summary>
    DateTimeOffset? FirstAttestedAtUtc { get; }

    /// <summary>Which wording the attestation agreed to. Null for records that never stored one.</summary>
    int? WordingVersion { get; }

    /// <summary>
    /// Coverage against the given wording version, not merely a timestamp's presence. A record that
    /// predates version storage (WordingVersion null) covers none.
    /// </summary>
    bool Covers(int wordingVersion)
        => AttestedAtUtc.HasValue && WordingVersion is { } v && v >= wordingVersion;

    /// <summary>
    /// The trusted age standing: present only when the attestation covers the current wording.
    /// </summary>
    WelcomeAttestation? AgeStanding
        => Covers(2) && AttestedAtUtc is { } at
            ? new WelcomeAttestation(at)
            : null;

    /// <summary>
    /// The default wording version is the same one AgeStanding checks for.
    /// </summary>
    void Record(DateTimeOffset attestedAtUtc, int wordingVersion = 2);

    /// <summary>
    /// Raised after the attestation is written, so the step's completion follows the record
    /// rather than the screen state that merely requested it.
    /// </summary>
    event EventHandler Recorded;
}
