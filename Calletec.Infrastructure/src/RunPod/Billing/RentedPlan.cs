/*
 * Describes a rented plan and, once reconciled, its actual bill. A plan counts as finished exactly
 * when Actual is set. Its plan-wide cash rate is the card count times the quote's rate, so 3 cards
 * at 0.50 give 1.50 per hour. Its endpoint scope comes from the recorded endpoints and is
 * PlanEndpointScope.None when none are recorded.
 */
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>A rented plan: its quoted price, the cards rented together, and its window.</summary>
/// <param name="PlanId">The plan the figure belongs to.</param>
/// <param name="Quote">The estimate's rate and its basis.</param>
/// <param name="ConcurrentCards">Cards rented together for the whole plan.</param>
/// <param name="WindowStart">Start of the recorded window; null spans from the beginning.</param>
/// <param name="WindowEnd">End of the recorded window; null is open-ended.</param>
/// <param name="Actual">The reconciled outcome once the portal has answered.</param>
/// <param name="Endpoints">The rented plan's endpoints.</param>
public sealed record RentedPlan(
    string PlanId,
    RentedPlanQuote Quote,
    int ConcurrentCards,
    DateTimeOffset? WindowStart = null,
    DateTimeOffset? WindowEnd = null,
    RentedPlanActual? Actual = null,
    ProvisionedEndpoints? Endpoints = null)
{
    /// <summary>True once the plan has reconciled.</summary>
    public bool IsFinished => Actual is not null;

    /// <summary>Cash rate of the plan: the cards rented together times the hourly rate.</summary>
    public decimal ConcurrentHourlyUsd => ConcurrentCards * Quote.RateUsed;

    /// <summary>The rented endpoints' scope (empty without recorded endpoints).</summary>
    public PlanEndpointScope EndpointScope => PlanEndpointScope.For(Endpoints);
}

/// <summary>The portal-reconciled bill of a finished rented run.</summary>
/// <param name="PlanId">The plan the bill settles.</param>
/// <param name="Total">The reconciled USD sum.</param>
/// <param name="EndpointIds">The endpoints the bill found rows against.</param>
public sealed record RentedPlanActual(
    string PlanId,
    decimal Total,
    IReadOnlyList<string> EndpointIds)
{
    /// <summary>
    /// Replaces the record's default equality, which would compare the EndpointIds lists by
    /// reference. Here the plan id is compared ordinally, the totals by value, and the endpoint ids
    /// element by element in order, so the same ids in a different order are not equal.
    /// </summary>
    public bool Equals(RentedPlanActual? other)
        => other is not null
        && string.Equals(PlanId, other.PlanId, StringComparison.Ordinal)
        && Total == other.Total
        && EndpointIds.SequenceEqual(other.EndpointIds, StringComparer.Ordinal);

    /// <summary>
    /// Follows Equals: it hashes the plan id ordinally, then the total, then each endpoint id in
    /// order, so bills that compare equal hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = default(HashCode);
        hash.Add(PlanId, StringComparer.Ordinal);
        hash.Add(Total);
        foreach (var endpointId in EndpointIds)
        {
            hash.Add(endpointId, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }
}
