namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The balance guard's answer: whether the run may start, and the two figures it was judged on.
/// </summary>
/// <param name="IsAllowed">True when the balance covers the required credit.</param>
/// <param name="AvailableBalanceUsd">The balance the account holds.</param>
/// <param name="RequiredCreditUsd">The credit the run needs before it may start.</param>
public sealed record RunPodBalanceDecision(bool IsAllowed, decimal AvailableBalanceUsd, decimal RequiredCreditUsd)
{
    /// <summary>What the balance lacks, zero when it covers the requirement.</summary>
    public decimal ShortfallUsd => Math.Max(0m, RequiredCreditUsd - AvailableBalanceUsd);

    public static RunPodBalanceDecision Allowed(decimal availableBalanceUsd, decimal requiredCreditUsd) =>
        new(true, availableBalanceUsd, requiredCreditUsd);

    public static RunPodBalanceDecision Refused(decimal availableBalanceUsd, decimal requiredCreditUsd) =>
        new(false, availableBalanceUsd, requiredCreditUsd);
}
