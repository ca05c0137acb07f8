/*
 * Builds a costing for a remote submission from three caller-supplied functions and a fixed worker
 * count. Each call awaits the hourly rate, then the available balance, then asks the estimator for
 * the request's duration and basis, and packs them into a RemoteSubmissionCosting whose balance
 * ceiling is always Permitted. Both readers receive the caller's cancellation token; the estimator
 * is synchronous and sees only the request.
 */
namespace Calletec.Infrastructure.RunPod;

using System;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.Jobs;

/// <summary>
/// A provider for <see cref="IRemoteSubmissionCostingSource"/>: a duration for the submitted work
/// (a caller-supplied estimator over the request), the operator's standing per-hour rate and available
/// balance from injected asynchronous readers, composed into a costing whose balance ceiling is
/// <see cref="RentedBalanceCeiling.Permitted"/>.
/// </summary>
public sealed class PlanBackedSubmissionCostingSource : IRemoteSubmissionCostingSource
{
    /// <summary>Builds a costing source from the estimator, the two readers, and the worker multiplier.</summary>
    /// <param name="estimate">Answers the duration and basis for the request.</param>
    /// <param name="hourlyRateUsd">Reads the operator's standing per-hour rate.</param>
    /// <param name="availableBalanceUsd">Reads the operator's standing available balance.</param>
    /// <param name="targetMaxWorkers">The standing worker multiplier the rate answers to.</param>
    public PlanBackedSubmissionCostingSource(
        Func<JobRequest, RentedRunEstimate?> estimate,
        Func<CancellationToken, ValueTask<decimal>> hourlyRateUsd,
        Func<CancellationToken, ValueTask<decimal>> availableBalanceUsd,
        int targetMaxWorkers = 1)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        ArgumentNullException.ThrowIfNull(hourlyRateUsd);
        ArgumentNullException.ThrowIfNull(availableBalanceUsd);
        // A worker count below one is rejected when the source is built, so every costing it
        // produces carries at least one worker.
        ArgumentOutOfRangeException.ThrowIfLessThan(targetMaxWorkers, 1);

        _estimate = estimate;
        _hourlyRateUsd = hourlyRateUsd;
        _availableBalanceUsd = availableBalanceUsd;
        _targetMaxWorkers = targetMaxWorkers;
    }

    private readonly Func<JobRequest, RentedRunEstimate?> _estimate;
    private readonly Func<CancellationToken, ValueTask<decimal>> _hourlyRateUsd;
    private readonly Func<CancellationToken, ValueTask<decimal>> _availableBalanceUsd;
    private readonly int _targetMaxWorkers;

    /// <inheritdoc />
    public async ValueTask<RemoteSubmissionCosting> CostingForAsync(JobRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The readers run one after the other, rate first; an exception or cancellation from
        // either propagates and no costing is produced.
        var hourlyRateUsd = await _hourlyRateUsd(cancellationToken).ConfigureAwait(false);
        var availableBalanceUsd = await _availableBalanceUsd(cancellationToken).ConfigureAwait(false);
        // The estimator runs only after both reads succeed. A null answer is treated as a broken
        // estimator and throws InvalidOperationException; an estimator that means to refuse must
        // throw its own exception instead.
        RentedRunEstimate estimate = _estimate(request)
            ?? throw new InvalidOperationException("The estimate reader answered null; it must answer or refuse.");

        // Values pass through unchanged with no arithmetic here: a rate of 2.00, a balance of
        // 50.00 and targetMaxWorkers 3 reach the costing as 2.00, 50.00 and 3.
        return new RemoteSubmissionCosting(
            estimate.Duration,
            hourlyRateUsd,
            availableBalanceUsd,
            _targetMaxWorkers,
            estimate.Basis,
            RentedBalanceCeiling.Permitted);
    }
}
