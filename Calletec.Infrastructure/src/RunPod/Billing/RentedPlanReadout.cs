/*
 * Builds the promised-versus-actual readout for one plan from its quoted and billed totals, as the
 * ledger's Readout does once a plan has an actual.
 */
namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// RentedPlanReadout names one committed plan's promise beside its bill: the quoted total, the actual counted
/// from the endpoint billing feed, and the signed difference. A difference that is not zero names its
/// cause by carrying <see cref="GapNotice"/>.
/// </summary>
/// <param name="PlanId">The stable per-plan identity the readout names; non-whitespace.</param>
/// <param name="QuoteUsd">The promised dollar total carried from the plan's quote.</param>
/// <param name="ActualUsd">The total read from the attached endpoint billing feed.</param>
/// <param name="DifferenceUsd">Actual less quote, carried signed.</param>
/// <param name="Summary">One readout sentence naming both totals.</param>
/// <param name="GapNotice">The named cause carried when the difference is not zero; absent on an exact tie.</param>
public sealed record RentedPlanReadout(
    string PlanId,
    decimal QuoteUsd,
    decimal ActualUsd,
    decimal DifferenceUsd,
    string Summary,
    string? GapNotice)
{
    /// <summary>Names one plan's promised side, its actual side, the difference, and the cause of any gap.</summary>
    public static RentedPlanReadout From(string planId, decimal quoteUsd, decimal actualUsd)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);

        // Computed as actual minus quote, so overbilling is positive: quote 36 and actual 43.2
        // give 7.2 and carry the gap notice, while equal totals give zero and a null notice. Zero
        // is compared exactly, so any nonzero cent counts as a gap.
        var difference = actualUsd - quoteUsd;
        return new RentedPlanReadout(
            planId,
            quoteUsd,
            actualUsd,
            difference,
            RentedPlanCopy.Readout(quoteUsd, actualUsd),
            difference == 0 ? null : RentedPlanCopy.GapNotice);
    }
}
