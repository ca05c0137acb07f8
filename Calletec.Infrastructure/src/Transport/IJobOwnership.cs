/*
 * Answers whether a job is currently owned, so the retention sweep can check ownership before
 * deleting that job's bytes.
 */
namespace Calletec.Infrastructure.Transport;

/// <summary>
/// The competing for a rendering endpoint's exclusively processable queue at its own seam. The
/// retention sweep fires on a timer that nothing joins to a job's completion: a sweep reading
/// ownership earlier than the lifecycle bookkeeping that claims a job's byte holding can delete
/// bytes between the job's send and its completion — most plausibly when a worker finished
/// faster than the claim landed — which scraps the job at the provider. The owned-job guard
/// does not close the seam: it reads only its own row. Ownership here is positive — claimed by
/// a lifecycle entry, or rescued by the competing fence naming the job.
/// </summary>
public interface IJobOwnership
{
    /// <summary>
    /// True only for positive ownership, so false covers any job nothing has claimed. Jobs.JobId
    /// resolves through the enclosing Calletec.Infrastructure namespace.
    /// </summary>
    ValueTask<bool> OwnsAsync(Jobs.JobId id, CancellationToken cancellationToken = default);
}
