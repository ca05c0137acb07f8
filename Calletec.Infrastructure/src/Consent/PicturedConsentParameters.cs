/*
 * Holds the string keys and values that a headless request uses to carry pictured consent.
 */
namespace Calletec.Infrastructure.Consent;

/// <summary>Parameter names and values that carry pictured-consent facts in a headless request.</summary>
public static class PicturedConsentParameters
{
    public const string LikenessId = "picturedConsentLikenessId";
    public const string Status = "picturedConsent";

    /// <summary>
    /// The two values the Status parameter may take.
    /// </summary>
    public const string Withdrawn = "withdrawn";
    public const string Given = "given";

    /// <summary>Parameter naming the plan file path.</summary>
    public const string SittingPlan = "planPath";
}
