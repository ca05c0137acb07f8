/*
 * What a guarded submission is judged on before anything is rented: how long the work is
 * expected to run, the hourly rate of the workers it buys, the balance there is to pay for it,
 * how many workers the rate answers to, what the estimate was based on, and whether the balance
 * must cover the margin or only the estimate.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>The figures a remote submission's affordability is decided from.</summary>
public sealed record RemoteSubmissionCosting
{
    public RemoteSubmissionCosting(
        TimeSpan estimatedDuration,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        int targetMaxWorkers = 1,
        RentedEstimateBasis? estimateBasis = null,
        RentedBalanceCeiling balanceCeiling = RentedBalanceCeiling.Permitted)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(hourlyRateUsd);
        ArgumentOutOfRangeException.ThrowIfLessThan(targetMaxWorkers, 1);
        EstimatedDuration = estimatedDuration;
        HourlyRateUsd = hourlyRateUsd;
        AvailableBalanceUsd = availableBalanceUsd;
        TargetMaxWorkers = targetMaxWorkers;
        EstimateBasis = estimateBasis;
        BalanceCeiling = balanceCeiling;
    }

    /// <summary>How long the work is expected to run.</summary>
    public TimeSpan EstimatedDuration { get; init; }

    /// <summary>The hourly rate of the standing workers, in USD.</summary>
    public decimal HourlyRateUsd { get; init; }

    /// <summary>The balance there is to pay with, in USD.</summary>
    public decimal AvailableBalanceUsd { get; init; }

    /// <summary>The worker count the rate answers to.</summary>
    public int TargetMaxWorkers { get; init; }

    /// <summary>What the estimate was measured from; null when the caller gave raw figures.</summary>
    public RentedEstimateBasis? EstimateBasis { get; init; }

    /// <summary>Whether the balance must cover the margin (Permitted) or only the estimate.</summary>
    public RentedBalanceCeiling BalanceCeiling { get; init; }
}
