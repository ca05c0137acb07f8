/*
 * Decides whether the hold on a retired likeness's photographs has ended, by adding the fixed
 * number of years to the retirement moment and comparing the result with the current time.
 */
namespace Calletec.Core.Consent;

/// <summary>
/// How long a retired likeness's photographs may be held after the maker
/// forgot its animated likeness, and whether that time is up. This decides
/// only the clock.
/// </summary>
public static class PicturedConsentRetention
{
    /// <summary>
    /// Six years: the limitation period for a claim in England and Wales.
    /// </summary>
    public const int Years = 6;

    /// <summary>
    /// True once the retirement clock has run out.
    /// </summary>
    public static bool IsPast(DateTimeOffset retiredAtUtc, DateTimeOffset nowUtc)
    {
        // The comparison is inclusive, so the clock runs out at the exact instant six years on,
        // not after it; AddYears moves a 29 February retirement to 28 February in a non-leap year.
        return retiredAtUtc.AddYears(Years) <= nowUtc;
    }
}
