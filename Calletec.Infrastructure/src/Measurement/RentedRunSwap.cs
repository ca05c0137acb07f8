/*
 * Holds a swapped-block count together with its source, plan origin and method, and turns it into
 * a short sentence. The wording depends on whether a total block count is known.
 */
using System.Globalization;

namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// The <c>Pause adjustment</c> sentence over the two counts:
/// always <c>"{n} blocks swapped"</c>, or <c>"{n} of {m} blocks swapped"</c>
/// when the second count is present. Invariant-culture decimals.
/// </summary>
public sealed record RentedRunSwap(
    int Blocks,
    int? OfBlocks,
    string Source,
    string PlannedFrom,
    string Method)
{
    /// <summary>
    /// These are stock labels for Source. The record does not check that Source is one of them.
    /// </summary>
    public const string TrainerSource = "the trainer's own line";

    public const string KreaSource = "Krea 2's own line";

    public const string PlanSource = "the worker's plan line";

    /// <summary>The adjustment's human sentence.</summary>
    public string Describe()
    {
        // A null OfBlocks takes this branch. Otherwise its value is bound to ofBlocks, so Blocks
        // 12 with OfBlocks 40 yields "12 of 40 blocks swapped".
        if (OfBlocks is not { } ofBlocks)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{Blocks} blocks swapped");
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Blocks} of {ofBlocks} blocks swapped");
    }
}
