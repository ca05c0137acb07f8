/*
 * Sets how often each craft axis is drawn across a run of sittings, as a numerator over 400. The
 * structural list and opt-in or exclusive-pair axes are drawn every sitting. The other axes get a
 * rate from their cardinality and term count. CountAt spreads a rate over consecutive sitting
 * indexes so that any 400 in a row carry exactly that many terms.
 */
namespace Calletec.Core.Rendering.Sittings;

/// <summary>How many of a sitting carry each term, per axis, and which axes are drawn on every sitting.</summary>
public static class CraftAxisBudget
{
    /// <summary>
    /// The rate denominator. An axis drawn on every sitting has '<c>rateNumerator = RateDenominator</c>'.
    /// </summary>
    internal const int RateDenominator = 400;

    internal const int CoverageMargin = 6;

    /// <summary>
    /// The factor an optional axis's maximum is multiplied by to give its rate.
    /// </summary>
    internal const int ReferenceSitting = 200;

    /// <summary>
    /// No axis is drawn at a rate below 48/400 of a sitting.
    /// </summary>
    internal const int MinimumRateNumerator = 48;

    /// <summary>
    /// Whether an axis belongs to the structural core, which is drawn on every sitting.
    /// </summary>
    public static bool IsStructural(string axisId)
    {
        // A linear ordinal scan of the eleven ids; casing must match exactly.
        for (int index = 0; index < Structural.Count; index++)
        {
            if (string.Equals(Structural[index], axisId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The rate an axis is drawn at, in 400ths of a sitting.
    /// <list type="bullet">
    /// <item>The structural core, an opt-in axis, and an axis standing on an exclusive pair, at
    ///   <see cref="RateDenominator"/>, every sitting.
    /// </item>
    /// <item>A required axis, one whose minimum is at least one, at <see cref="RateDenominator"/>; an optional one at
    ///   <c>ReferenceSitting * maximum</c>. Either way capped at twelve per term and raised to at least
    ///   <see cref="MinimumRateNumerator"/>.
    /// </item>
    /// </list>
    /// </summary>
    public static int RateNumeratorOf(string axisId, CraftCardinality cardinality, int terms, bool onAnExclusivePair)
    {
        ArgumentNullException.ThrowIfNull(cardinality);

        // These three cases return before the term cap and floor are applied, so they are never
        // limited by the number of terms.
        if (cardinality.IsOptIn || onAnExclusivePair || IsStructural(axisId))
        {
            return RateDenominator;
        }

        // Example: an optional axis with maximum 1 and 3 terms gets min(200, 36) = 36, which the
        // floor raises to 48. A required axis with 10 terms gets min(400, 120) = 120. An optional
        // axis with maximum 3 and 100 terms gets 600, more than one term per sitting.
        int rate = cardinality.Minimum >= 1 ? RateDenominator : ReferenceSitting * cardinality.Maximum;
        int cap = 12 * terms;
        return Math.Max(MinimumRateNumerator, Math.Min(rate, cap));
    }

    /// <summary>
    /// How many terms of an axis drawn at <paramref name="rateNumerator"/> the sitting at <paramref name="index"/> carries.
    /// Over any <see cref="RateDenominator"/> consecutive sittings the counts add up to exactly the rate. With
    /// <c>rateNumerator == RateDenominator</c> it is 1 every sitting.
    /// </summary>
    /// <remarks>
    /// <paramref name="phase"/> shifts each axis's sittings round apart from another that shares the same rate. It is
    /// constant over an axis's own run, so every axis still carries its rate exactly over 'RateDenominator'.
    /// </remarks>
    public static int CountAt(int index, int rateNumerator, int phase)
    {
        // For non-negative index and phase, this is the difference of two floors, and over 400
        // consecutive indexes the sum telescopes to exactly rateNumerator. Example with rate 48
        // and phase 0: index 7 gives 384/400 - 336/400 = 0, and index 8 gives 432/400 - 384/400 =
        // 1. The long arithmetic keeps large indexes from overflowing.
        return (int)(((index + 1L) * rateNumerator + phase) / RateDenominator - ((long)index * rateNumerator + phase) / RateDenominator);
    }

    /// <summary>
    /// The 11 structural axes.
    /// </summary>
    public static IReadOnlyList<string> Structural { get; } =
    [
        "register.intent", "light.quality", "setting.season", "shot.size", "lens.focal", "light.key",
        "frame.space", "camera.facing", "camera.gaze", "pose.expression", "light.source"
    ];
}
