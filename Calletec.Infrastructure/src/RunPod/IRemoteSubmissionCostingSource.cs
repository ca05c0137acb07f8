/*
 * Defines how a guarded submission asks for the cost of a standing worker, and supplies a source
 * that always refuses. The uncosted source checks for a null request, then for cancellation, and
 * only then throws UncostedSubmissionException, so every call that gets past the checks ends in
 * the same refusal and never returns a costing.
 */
namespace Calletec.Infrastructure.RunPod;

using System;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.Jobs;

/// <summary>
/// Where the guarded submission takes the cost of a standing worker it has not yet bought: the answer
/// that <see cref="RemoteSubmissionCosting"/> turns into the proactive spend estimate. The estimate
/// carries its <see cref="RentedRunEstimate.Basis"/> because it is a rate times an <i>expected</i>
/// wall time.
/// </summary>
/// <remarks>
/// Refusal is the design, not a failure. <see cref="UncostedSubmissionCostingSource"/> names no
/// reachable price, so the submission is refused before the plan is even checked.
/// </remarks>
public interface IRemoteSubmissionCostingSource
{
    /// <summary>
    /// Costs the standing worker this guarded submission would buy.
    /// Answers the reason when none is trustworthy (<see cref="UncostedSubmissionException"/>), rather
    /// than returning a null-bearing answer.
    /// </summary>
    /// <param name="request">The submission the plan's policy is being built for.</param>
    /// <param name="cancellationToken">Cancels the wait.</param>
    /// <returns>The costing for the standing worker.</returns>
    ValueTask<RemoteSubmissionCosting> CostingForAsync(JobRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// A provider for <see cref="IRemoteSubmissionCostingSource"/> that has no cost to offer, and says so.
/// It never fabricates a duration, rate, or balance.
/// </summary>
/// <remarks>
/// The request is still checked (the null-input failure contract holds); every outcome then is
/// the same — no cost, refused.
/// </remarks>
public sealed class UncostedSubmissionCostingSource : IRemoteSubmissionCostingSource
{
    /// <inheritdoc />
    public ValueTask<RemoteSubmissionCosting> CostingForAsync(JobRequest request, CancellationToken cancellationToken = default)
    {
        // A null request fails with ArgumentNullException before anything else, the same
        // null-input contract the plan-backed source keeps.
        ArgumentNullException.ThrowIfNull(request);
        // A cancelled token surfaces as OperationCanceledException rather than as the refusal, so
        // a caller can tell a cancelled wait from a missing price.
        cancellationToken.ThrowIfCancellationRequested();

        // Thrown synchronously from a ValueTask-returning method, so the exception reaches the
        // caller at the call itself, before any await.
        throw new UncostedSubmissionException();
    }
}
