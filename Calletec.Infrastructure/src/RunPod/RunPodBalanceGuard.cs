/*
 * Decides whether a RunPod balance can cover a paid run before it starts. Every overload reduces
 * to RequiredCredit, which is the estimated cost scaled up by a margin, and then to the one
 * Evaluate that compares the balance with that figure. EnsureSufficientBalance turns a refusal
 * into an InsufficientBalanceException, and Coverage reports the same numbers for display.
 */
using Calletec.Core.Training;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Requires enough RunPod credit before a paid run may start. The hold takes the margin
/// (<see cref="DefaultMarginFraction"/>, everything past what the run estimates it will bill) unless
/// the caller passes a fraction.
/// </summary>
public static class RunPodBalanceGuard
{
    /// <summary>
    /// The margin a paid run's hold takes when none is given: 50% over the estimate.
    /// </summary>
    public const double DefaultMarginFraction = 0.5;

    /// <summary>Credit needed before a run of the given estimated length at the given rate may start.</summary>
    public static decimal RequiredCredit(TimeSpan estimatedDuration, decimal hourlyRateUsd, double marginFraction = DefaultMarginFraction)
    {
        // With EstimateCost giving 3.00 and the default 0.5 margin, the required credit is 3.00 ×
        // 1.5 = 4.50.
        decimal estimatedCost = RunPodCost.EstimateCost(estimatedDuration, hourlyRateUsd);
        // A negative margin counts as zero, leaving the estimate unscaled; a positive margin is
        // used as given.
        double margin = Math.Max(0d, marginFraction);
        return estimatedCost * (1m + (decimal)margin);
    }

    /// <summary>Credit needed for a local training plan at the given serverless rate.</summary>
    public static decimal RequiredCredit(TrainingPlan plan, decimal hourlyRateUsd, double marginFraction = DefaultMarginFraction)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // EstMinutes of zero or less is raised to one minute, so a plan with no estimate still
        // asks for a minute's worth of credit at the rate.
        TimeSpan estimatedDuration = TimeSpan.FromMinutes(Math.Max(1, plan.EstMinutes));
        return RequiredCredit(estimatedDuration, hourlyRateUsd, marginFraction);
    }

    /// <summary>Whether the available balance covers the required credit.</summary>
    public static RunPodBalanceDecision Evaluate(decimal availableBalanceUsd, decimal requiredCreditUsd)
    {
        // A requirement of zero or less is allowed whatever the balance, even a negative one, as
        // happens when the rate is zero.
        if (requiredCreditUsd <= 0m)
        {
            return RunPodBalanceDecision.Allowed(availableBalanceUsd, requiredCreditUsd);
        }

        // Equality passes: a balance of exactly 4.50 covers a requirement of 4.50.
        return availableBalanceUsd >= requiredCreditUsd
            ? RunPodBalanceDecision.Allowed(availableBalanceUsd, requiredCreditUsd)
            : RunPodBalanceDecision.Refused(availableBalanceUsd, requiredCreditUsd);
    }

    /// <summary>Whether the balance covers a run of the given estimated duration at the given rate.</summary>
    public static RunPodBalanceDecision Evaluate(decimal availableBalanceUsd, TimeSpan estimatedDuration, decimal hourlyRateUsd, double marginFraction = DefaultMarginFraction)
    {
        decimal requiredCredit = RequiredCredit(estimatedDuration, hourlyRateUsd, marginFraction);
        return Evaluate(availableBalanceUsd, requiredCredit);
    }

    /// <summary>Whether the balance covers a local training plan at the given serverless rate.</summary>
    public static RunPodBalanceDecision Evaluate(decimal availableBalanceUsd, TrainingPlan plan, decimal hourlyRateUsd, double marginFraction = DefaultMarginFraction)
    {
        decimal requiredCredit = RequiredCredit(plan, hourlyRateUsd, marginFraction);
        return Evaluate(availableBalanceUsd, requiredCredit);
    }

    /// <summary>The balance, the estimated cost and the required credit, from the same numbers the hold is taken from.</summary>
    public static RunPodCreditCoverage Coverage(decimal availableBalanceUsd, TimeSpan estimatedDuration, decimal hourlyRateUsd, double marginFraction = DefaultMarginFraction) =>
        new(availableBalanceUsd, RunPodCost.EstimateCost(estimatedDuration, hourlyRateUsd),
            RequiredCredit(estimatedDuration, hourlyRateUsd, marginFraction));

    /// <summary>Throws unless the balance covers the required credit.</summary>
    public static void EnsureSufficientBalance(decimal availableBalanceUsd, decimal requiredCreditUsd)
    {
        // Goes through Evaluate so the throwing and non-throwing paths cannot disagree on the
        // zero-requirement case or on equality.
        RunPodBalanceDecision decision = Evaluate(availableBalanceUsd, requiredCreditUsd);
        if (!decision.IsAllowed)
        {
            // Both figures are handed to the exception; the decision object itself is not.
            throw new InsufficientBalanceException(availableBalanceUsd, requiredCreditUsd);
        }
    }

    /// <summary>Throws unless the balance covers a run of the given estimated duration at the given rate.</summary>
    public static void EnsureSufficientBalance(decimal availableBalanceUsd, TimeSpan estimatedDuration, decimal hourlyRateUsd, double marginFraction = DefaultMarginFraction)
    {
        // Computes the hold exactly as the matching Evaluate overload does, so a check and a later
        // throw with the same arguments agree.
        decimal requiredCredit = RequiredCredit(estimatedDuration, hourlyRateUsd, marginFraction);
        EnsureSufficientBalance(availableBalanceUsd, requiredCredit);
    }

    /// <summary>Throws unless the balance covers a local training plan at the given serverless rate.</summary>
    public static void EnsureSufficientBalance(decimal availableBalanceUsd, TrainingPlan plan, decimal hourlyRateUsd, double marginFraction = DefaultMarginFraction)
    {
        decimal requiredCredit = RequiredCredit(plan, hourlyRateUsd, marginFraction);
        EnsureSufficientBalance(availableBalanceUsd, requiredCredit);
    }
}
