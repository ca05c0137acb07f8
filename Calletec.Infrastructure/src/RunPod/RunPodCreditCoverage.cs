/*
 * The balance set against one run's cost: how many whole runs it covers at the required credit,
 * how far into the next one it reaches, and whether it covers the estimate without the margin.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>The balance, one run's estimated cost and the credit one run requires before it starts.</summary>
public sealed record RunPodCreditCoverage(decimal AvailableBalanceUsd, decimal EstimatedCostUsd, decimal RequiredCreditUsd)
{
    /// <summary>False when the run costs nothing at the rate given, so nothing can be counted.</summary>
    public bool IsPriced => RequiredCreditUsd > 0m;

    /// <summary>True when the balance covers one run's required credit.</summary>
    public bool CoversOne => IsPriced && AvailableBalanceUsd >= RequiredCreditUsd;

    /// <summary>True when the balance covers the estimate but not the margin on top of it.</summary>
    public bool CoversTheEstimateOnly => IsPriced && !CoversOne && AvailableBalanceUsd >= EstimatedCostUsd;

    /// <summary>Whole runs the balance covers at the required credit each.</summary>
    public int WholeRuns => !IsPriced || AvailableBalanceUsd <= 0m
        ? 0
        : (int)Math.Min(int.MaxValue, decimal.Floor(AvailableBalanceUsd / RequiredCreditUsd));

    /// <summary>The part of one more run the balance reaches past the whole runs, from 0 up to 1.</summary>
    public decimal IntoTheNext => !IsPriced || AvailableBalanceUsd <= 0m
        ? 0m
        : (AvailableBalanceUsd - WholeRuns * RequiredCreditUsd) / RequiredCreditUsd;
}
