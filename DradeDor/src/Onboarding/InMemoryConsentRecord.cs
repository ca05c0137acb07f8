/*
 * Holds the same three consent values as the disk-backed record but only for this object's
 * lifetime, with the same version check and Recorded event.
 */
namespace DradeDor.Onboarding;

/// <summary>Keeps the consent record in memory only.</summary>
public sealed class InMemoryConsentRecord : IConsentRecord
{
    public InMemoryConsentRecord()
    {
    }

    /// <summary>
    /// Starts the record as already attested, with the first attestation time equal to this one.
    /// </summary>
    public InMemoryConsentRecord(DateTimeOffset attestedAtUtc, int wordingVersion = 2)
    {
        AttestedAtUtc = attestedAtUtc.ToUniversalTime();
        FirstAttestedAtUtc = AttestedAtUtc;
        WordingVersion = wordingVersion;
    }

    public DateTimeOffset? AttestedAtUtc { get; private set; }

    public DateTimeOffset? FirstAttestedAtUtc { get; private set; }

    public int? WordingVersion { get; private set; }

    public void Record(DateTimeOffset attestedAtUtc, int wordingVersion = 2)
    {
        // Same downgrade refusal the disk-backed record makes.
        if (WordingVersion >= wordingVersion)
        {
            return;
        }

        // Set only on the first accepted Record, so later wording upgrades keep the original time.
        FirstAttestedAtUtc ??= attestedAtUtc.ToUniversalTime();
        AttestedAtUtc = attestedAtUtc.ToUniversalTime();
        WordingVersion = wordingVersion;
        Recorded?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Recorded;
}
