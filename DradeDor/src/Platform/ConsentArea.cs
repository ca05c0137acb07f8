/*
 * What a recorded consent covers, named by the consent wording version that first covered it:
 * the current attestation (wording 2) is the one under which Calletec may write outside its own
 * folders, such as a launcher entry.
 */
namespace DradeDor.Platform;

/// <summary>Areas of consent, as the wording version that covers them.</summary>
internal static class ConsentArea
{
    /// <summary>Writes outside Calletec's own folders.</summary>
    public const int System = 2;
}
