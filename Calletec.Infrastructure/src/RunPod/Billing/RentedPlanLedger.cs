/*
 * Records GPU plans in memory by plan id, refusing any whose card count times quoted rate exceeds
 * the hourly cap, then totals the billed dollars for each plan's endpoints over a window and
 * stores that actual on the plan. Commit must run first, since AttachActualAsync, Readout and
 * RateForPool only see plans already held. Readout and calibration use only plans with an attached
 * actual. Plans are immutable records, so attaching an actual replaces the stored entry.
 */
using System.Collections.Concurrent;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// RentedPlanLedger keeps the rented-gpu promised-vs-actual promise without a new money engine: a plan is
/// built from money that already exists — the commit's quoted total and its concurrency x rate record — so
/// it invents no pricing, and the per-plan actual is read from the RunPod endpoint billing feed, one query
/// per committed endpoint. It commits each <see cref="RentedPlanQuote"/> through the authored
/// AccountHourlyCap (which refuses and names what blocks rather than clamping), attaches the actual from the
/// endpoint billing feed, emits the promised-versus-actual readout, and calibrates future quotes once the
/// attached actuals cover at least five plans in a pool.
/// </summary>
public sealed class RentedPlanLedger : IRentedPlanLedger
{
    private readonly IRunPodBillingApi _billing;
    private readonly AccountHourlyCap _cap;
    /// <summary>
    /// Holds the latest record per plan id, compared ordinally so ids differing only in case are
    /// separate plans; Commit adds entries and AttachActualAsync overwrites them.
    /// </summary>
    private readonly ConcurrentDictionary<string, RentedPlan> _plans = new(StringComparer.Ordinal);

    public RentedPlanLedger(IRunPodBillingApi billing, AccountHourlyCap? cap = null)
    {
        ArgumentNullException.ThrowIfNull(billing);

        _billing = billing;
        _cap = cap ?? AccountHourlyCap.Default;
    }

    /// <inheritdoc />
    public RentedPlan Commit(RentedPlanQuote quote, int concurrentCards, ProvisionedEndpoints? endpoints = null)
    {
        ArgumentNullException.ThrowIfNull(quote);

        if (!quote.IsPopulated)
        {
            throw new ArgumentException("A rented plan cannot be committed without a quote.", nameof(quote));
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(concurrentCards, 1);

        // The cards multiplied by the quote's rate, e.g. 3 cards at rate 2 gives 6. A value equal
        // to the cap passes because only a strictly greater one is refused, and this check runs
        // before the duplicate-id check.
        var hourlyUsd = concurrentCards * quote.RateUsed;
        if (hourlyUsd > _cap.UsdPerHour)
        {
            throw new HourlyCapExceededException(hourlyUsd, _cap.UsdPerHour, RentedPlanCopy.HourlyCapRefusal(hourlyUsd, _cap.UsdPerHour));
        }

        var plan = new RentedPlan(quote.PlanId, quote, concurrentCards, null, null, null, endpoints);
        // TryAdd makes a repeated plan id fail rather than replace the earlier commitment; the new
        // plan carries no window and no actual yet.
        if (!_plans.TryAdd(quote.PlanId, plan))
        {
            throw new InvalidOperationException("A plan with that id is already committed.");
        }

        return plan;
    }

    /// <inheritdoc />
    public async Task<RentedPlanReconciliation> AttachActualAsync(
        string planId,
        DateTimeOffset windowStart,
        DateTimeOffset windowEnd,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);

        if (!_plans.TryGetValue(planId, out var plan))
        {
            throw new InvalidOperationException("No rented plan with that id is committed.");
        }

        var scope = plan.EndpointScope;
        if (scope.IsEmpty)
        {
            // A plan whose control-plane-authored endpoints are absent cannot be read from the billing feed;
            // the recorded window attributes no endpoint, so billing has no row to total — the authored
            // refusal, never a zero invented as a reconciled actual.
            return new RentedPlanReconciliation(plan, PlanWindowAmount.Refused(PlanWindowRefusal.PlanHasNoEndpoints));
        }

        // Each committed endpoint is queried for the plan window on its own; the first refused window
        // refuses the whole plan rather than reporting a partial total.
        decimal total = 0;
        // Runs one billing query per endpoint, filtered to that endpoint both in the request and
        // in AmountForPlanWindow, so endpoints billed 1.5 and 2.25 total 3.75.
        foreach (var endpointId in scope.EndpointIds)
        {
            var query = new ServerlessBillingQuery(windowStart, windowEnd, BillingBucketSize.Hour, null, endpointId);
            var page = await _billing.GetServerlessAsync(query, cancellationToken).ConfigureAwait(false);
            var amount = page.AmountForPlanWindow(windowStart, windowEnd, PlanEndpointScope.For(new[] { endpointId }));
            if (amount.IsRefused)
            {
                return new RentedPlanReconciliation(plan, amount);
            }

            total += amount.Amount;
        }

        var actual = new RentedPlanActual(planId, total, scope.EndpointIds);
        var reconciled = plan with { WindowStart = windowStart, WindowEnd = windowEnd, Actual = actual };
        // A later attach for the same id overwrites the earlier window and actual; a refused
        // attach returns before this line and leaves the stored plan unchanged.
        _plans[planId] = reconciled;

        return new RentedPlanReconciliation(reconciled, PlanWindowAmount.Billed(total));
    }

    /// <inheritdoc />
    public RentedPlanReadout Readout(string planId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);

        // An unknown id and a plan not yet reconciled both throw the same exception.
        if (!_plans.TryGetValue(planId, out var plan) || plan.Actual is null)
        {
            throw new InvalidOperationException("A readout needs a finished plan with an actual.");
        }

        return RentedPlanReadout.From(plan.PlanId, plan.Quote.QuotedTotal, plan.Actual.Total);
    }

    /// <inheritdoc />
    public decimal RateForPool(string gpuPool, decimal publishedRate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gpuPool);

        var ratios = new List<decimal>();
        foreach (var plan in _plans.Values)
        {
            if (!string.Equals(plan.Quote.GpuPool, gpuPool, StringComparison.Ordinal) || plan.Actual is null || plan.Quote.QuotedTotal <= 0)
            {
                continue;
            }

            // Dividing the quote by its rate recovers the quantity it priced, and actual over that
            // quantity is the rate the bill implies: quoted 36 at rate 0.01 gives 3600, and an
            // actual of 43.2 gives 0.012. Commit only stores quotes with RateUsed above zero, so
            // this division never divides by zero.
            var estimate = plan.Quote.QuotedTotal / plan.Quote.RateUsed;
            if (estimate > 0)
            {
                ratios.Add(plan.Actual.Total / estimate);
            }
        }

        // With fewer than five qualifying plans the published rate is returned unchanged; from
        // five on it is replaced by the unweighted mean of the implied rates.
        return ratios.Count < 5
            ? publishedRate
            : ratios.Average();
    }

    /// <inheritdoc />
    public RentedPlan? Find(string planId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);

        return _plans.TryGetValue(planId, out var plan) ? plan : null;
    }
}
