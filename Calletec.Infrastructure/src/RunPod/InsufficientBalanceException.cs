using System.Globalization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>A paid run refused before it started because the RunPod balance does not cover its credit.</summary>
public sealed class InsufficientBalanceException : InvalidOperationException
{
    public InsufficientBalanceException(decimal availableBalance, decimal requiredCredit)
        : base(string.Format(
            CultureInfo.InvariantCulture,
            "Your RunPod balance is {0}, and this run needs {1} before it starts. Add at least {2} of credit on RunPod, then start it again.",
            RunPodCost.FormatAvailable(availableBalance),
            RunPodCost.FormatRequired(requiredCredit),
            RunPodCost.FormatRequired(Math.Max(0m, requiredCredit - availableBalance))))
    {
        AvailableBalance = availableBalance;
        RequiredCredit = requiredCredit;
    }

    /// <summary>The balance the account holds, in USD.</summary>
    public decimal AvailableBalance { get; }

    /// <summary>The credit the run needs before it may start, in USD.</summary>
    public decimal RequiredCredit { get; }

    /// <summary>What the balance lacks, in USD.</summary>
    public decimal Shortfall => Math.Max(0m, RequiredCredit - AvailableBalance);
}
