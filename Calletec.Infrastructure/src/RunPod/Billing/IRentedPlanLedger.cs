namespace Calletec.Infrastructure.RunPod.Billing;

using Provision;

/// <summary>
/// The machine's memory of its own paid renting, cloud plan by cloud plan —
/// and the write boundary the (verified) endpoint-identity refusal lives behind, together with its read half.
///
/// The two are one interface on purpose: <see cref="AttachActualAsync"/> must not begin without a
/// successful read of endpoint-bearing metadata naming the resolved ids, and that check can only ever be made
/// against a recorded plan.
/// </summary>
public interface IRentedPlanLedger
{
    /// <summary>
    /// Records the session the plan just built, carrying the opening estimate already settled for it and —
    /// when the session went through the split-and-merge place — the endpoint ids that
    /// place returned, so the actual read can be filtered down to what this process's own spend left behind.
    ///
    /// <c>null</c> means the no-place path, which kept zero endpoints (Settings's connection test) and carries
    /// no metadata, so a read of it checks nothing.
    /// </summary>
    RentedPlan Commit(RentedPlanQuote quote, int concurrentCards, ProvisionedEndpoints? endpoints = null);

    /// <summary>
    /// Reads <c>/billing/serverless</c> over the plan's own window with no grouping or filter and records the one
    /// draft period, or — when there is not yet enough — returns that state, and says which of the two it is.
    ///
    /// Never sets spend down by subtraction: the service demonstrates no per-endpoint subtotal and one group key
    /// used raw (checkout). The ceiling stays the estimate; a Settled period is the record kept.
    /// </summary>
    Task<RentedPlanReconciliation> AttachActualAsync(
        string planId, DateTimeOffset windowStart, DateTimeOffset windowEnd, CancellationToken cancellationToken = default);

    /// <summary>What the work showed: what the plan set,
    /// its one reconciled period folded in, the current rate kept apart from both, and what may be shown about the cache.</summary>
    RentedPlanReadout Readout(string planId);

    /// <summary>
    /// What a gpuIds-filtered attach reads at for a pool: the measured figure when the read
    /// recorded one, otherwise the published rate.
    /// </summary>
    decimal RateForPool(string gpuPool, decimal publishedRate);

    /// <summary>The plan a session fell under — null when it predates the ledger or its plan was set down.</summary>
    RentedPlan? Find(string planId);
}
