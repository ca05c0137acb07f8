/*
 * Finds the hourly rate to reserve before a rented run is submitted: it reads the saved provision
 * plan and the GPU catalogue, prices every distinct pool the plan allows at RunPod's serverless
 * rate passed through the ledger's credit rule, and returns the highest. A missing plan, an
 * unreadable catalogue or a set of pools none of which is priced each ends in
 * UncostedSubmissionException, so any returned number rests on a real quote.
 */
using Calletec.Infrastructure.RunPod.Billing;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The hourly rate to reserve for a rented run before anything is spent.
/// </summary>
/// <remarks>
/// <para>
/// The rate is asked for before RunPod is told to create a pod, so it cannot be the configured rate
/// for the one place the pod will eventually be chosen: there is no such place yet. It is therefore
/// the highest serverless rate among the pools this run is allowed to take, through the
/// installation's own credit rule.
/// </para>
/// <para>
/// A catalogue that cannot be read is therefore not an excuse to guess a cheap rate and start
/// anyway: the run is refused as uncosted.
/// </para>
/// </remarks>
public static class RentedSubmissionRate
{
    public static async ValueTask<decimal> HighestPooledAsync(
        IEndpointProvisionPlanSource plans,
        IGpuCatalogueFeed catalogue,
        IRentedPlanLedger ledger,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plans);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(ledger);

        EndpointProvisionPlan? plan = plans.Read();
        if (plan is null)
        {
            // No plan means no pool was ever saved; the run would be refused anyway, and for the right reason.
            throw new UncostedSubmissionException(
                "This installation has not been told which GPU pools a rented run may use, so Calletec cannot say what an "
                + "hour of it costs. Nothing has been submitted.");
        }

        GpuCatalogueResult record = await catalogue.ReadAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // Any status other than Ok discards the reading, so only an Ok catalogue ever prices a
        // run.
        GpuCatalogueReading? reading = record.Status == GpuCatalogueStatus.Ready ? record.Reading : null;
        if (reading is null)
        {
            throw new UncostedSubmissionException(
                $"{record.Message} RunPod quoted no serverless price for any pool this run could use, so Calletec cannot say "
                + "what an hour of it costs. Nothing has been submitted.");
        }

        decimal? highest = null;
        foreach (string pool in Pools(plan))
        {
            decimal? priced = reading.Quote(pool)?.ServerlessPricePerHour;
            // A pool absent from the catalogue, or listed without a serverless price, is passed
            // over rather than priced at zero.
            if (priced is not decimal hourly)
            {
                continue;
            }

            // The maximum is taken after the ledger's rule: if it made 0.80 of one pool's quote
            // and 1.30 of another's, 1.30 is reserved even if the raw quotes ranked those pools
            // the other way.
            decimal rated = ledger.RateForPool(pool, hourly);
            if (highest is null || rated > highest.Value)
            {
                highest = rated;
            }
        }

        return highest ?? throw new UncostedSubmissionException(
            "RunPod quoted no serverless price for any pool this run could use, so Calletec cannot say what an hour of it "
            + "costs. Nothing has been submitted.");
    }

    /// <summary>
    /// Lazily yields training pools, then rendering pools, each name once; a later name differing
    /// only in case is dropped, and the first spelling is the one quoted.
    /// </summary>
    private static IEnumerable<string> Pools(EndpointProvisionPlan plan)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string pool in plan.TrainingPools.Concat(plan.RenderingPools))
        {
            if (seen.Add(pool))
            {
                yield return pool;
            }
        }
    }
}
