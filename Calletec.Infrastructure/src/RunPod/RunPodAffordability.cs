/*
 * Decides whether a paid submission may go ahead: it prices the estimate at the rate, sets the
 * hold (the estimate plus the headroom margin, or the estimate alone when the caller asked for its
 * own estimate as the ceiling), compares the balance with it through RunPodBalanceGuard, and
 * builds the job policy the submission carries. A refusal throws InsufficientBalanceException.
 */
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>An affordable submission: its job policy, the cost figures and the balance decision.</summary>
public sealed record RunPodAffordability(
    RunPodJobPolicy Policy,
    RunPodCreditCoverage Comparison,
    RunPodBalanceDecision Decision);

public static class RunPodSubmissionAffordability
{
    /// <summary>
    /// The submission's policy and figures when the balance covers it; throws
    /// <see cref="InsufficientBalanceException"/> when it does not.
    /// </summary>
    public static RunPodAffordability EnsureAffordable(
        TimeSpan estimatedDuration,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        double headroomFraction = RunPodBalanceGuard.DefaultMarginFraction,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        RentedEstimateBasis? estimateBasis = null,
        RentedBalanceCeiling balanceCeiling = RentedBalanceCeiling.Permitted)
    {
        var estimated = RunPodCost.EstimateCost(estimatedDuration, hourlyRateUsd);
        var required = balanceCeiling == RentedBalanceCeiling.Estimate
            ? estimated
            : RunPodBalanceGuard.RequiredCredit(estimatedDuration, hourlyRateUsd, headroomFraction);
        var decision = RunPodBalanceGuard.Evaluate(availableBalanceUsd, required);
        if (!decision.IsAllowed)
        {
            throw new InsufficientBalanceException(availableBalanceUsd, required);
        }

        return new RunPodAffordability(
            RunPodJobPolicy.FromEstimate(estimatedDuration, headroomFraction, queueBuffer, lowPriority),
            new RunPodCreditCoverage(availableBalanceUsd, estimated, required),
            decision);
    }
}
