namespace DradeDor.Sections.Consent;

/// <summary>Where a pictured person's consent stands for one model (ModelConsentRow).</summary>
public enum PicturedConsentStatus
{
    /// <summary>No consent record was found.</summary>
    NotRecorded,
    /// <summary>Consent was given and not withdrawn.</summary>
    Given,
    /// <summary>Consent was withdrawn.</summary>
    Withdrawn,
}
