namespace Calletec.Core.Consent;

/// <summary>
/// The age-attestation wording, written once. A wording never silently changes under a recorded
/// attestation -- a future change earns a new <see cref="Version"/>, and the version is what a
/// record carries.
/// </summary>
public static class AgeAttestationWording
{
    /// <summary>
    /// Bumped, with a new dated value, exactly when the confirmation sentence changes.
    /// </summary>
    public const string Version = "2026-11-03";

    /// <summary>The confirmation the person gives.</summary>
    public const string Sentence =
        "I confirm the person in these photographs is an adult, and I take responsibility for this.";

    /// <summary>
    /// What the person is told when the photographs were read as under age, and what going on
    /// means.
    /// </summary>
    public const string Responsibility =
        "Calletec read the person in these photographs as under 15. If you go on, you, not Calletec, take responsibility for training on them. Your attestation is recorded on this computer with the photographs it covers.";
}
