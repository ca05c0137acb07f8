namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// RentedPlanQuote is the quoted half of a rented GPU plan — the number the commit quoted before a committed
/// plan — so the ledger makes no invention: it bills the concrete plan whose quote authored it.
/// </summary>
/// <param name="QuotedTotal">The promised dollar total at the committed duration and rate; strictly positive.</param>
/// <param name="PlanId">The stable per-plan identity the readout names; non-whitespace.</param>
/// <param name="GpuPool">The GPU pool the plan runs in; non-whitespace.</param>
/// <param name="RateUsed">The dollars-per-GPU-hour rate the quote was priced at; strictly positive.</param>
/// <param name="DurationProvenance">Where the quoted duration's estimate came from; non-whitespace.</param>
public sealed record RentedPlanQuote(
    decimal QuotedTotal,
    string PlanId,
    string GpuPool,
    decimal RateUsed,
    string DurationProvenance)
{
    /// <summary>
    /// Whether every field carries its documented precondition, so a caller can answer without holding an
    /// exception — letting <see cref="IRentedPlanLedger"/> commit reject an incomplete quote with the
    /// authored refusal.
    /// </summary>
    public bool IsPopulated =>
        QuotedTotal > 0 &&
        !string.IsNullOrWhiteSpace(PlanId) &&
        !string.IsNullOrWhiteSpace(GpuPool) &&
        !string.IsNullOrWhiteSpace(DurationProvenance) &&
        RateUsed > 0;
}
