/*
 * A store that lists and saves age attestation records, and the two places a pictured person's
 * training can take place.
 */
namespace Calletec.Core.Consent;

public interface IAgeAttestationStore
{
    IReadOnlyList<AgeAttestationRecord> List();

    void Save(AgeAttestationRecord record);
}

/// <summary>
/// Where the pictured person's training takes place.
/// </summary>
public enum PicturedTrainingPlace
{
    ThisComputer,
    Cloud,
}
