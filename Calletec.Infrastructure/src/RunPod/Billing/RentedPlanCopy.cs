/*
 * The words a rented plan is spoken of in: a refused plan over the hourly cap, a window whose
 * spend cannot be counted, the quote set against what RunPod billed, and a first run's fetch.
 */
using System.Globalization;

namespace Calletec.Infrastructure.RunPod.Billing;

public static class RentedPlanCopy
{
    public const string GapNotice =
        "RunPod's bill and the quote differ; the bill is what your balance was charged.";

    public static string HourlyCapRefusal(decimal hourlyUsd, decimal capUsdPerHour) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "This plan would spend {0} an hour on rented cards, over the {1} an hour Calletec allows on one account. Nothing was started.",
            RunPodCost.FormatRequired(hourlyUsd),
            RunPodCost.FormatAvailable(capUsdPerHour));

    public static string ReconciliationRefusal(PlanWindowRefusal reason) => reason switch
    {
        PlanWindowRefusal.PlanHasNoEndpoints => "The plan names no endpoint, so its spend cannot be found on RunPod's bill.",
        PlanWindowRefusal.PageCarriesNoMetadata => "RunPod's bill did not say what it covers, so the plan's spend cannot be read from it.",
        PlanWindowRefusal.FilteredToAnotherEndpoint => "RunPod's bill was for another endpoint, so the plan's spend cannot be read from it.",
        PlanWindowRefusal.UnattributableSpend => "RunPod's bill holds spend that cannot be told apart from the plan's.",
        _ => string.Empty,
    };

    /// <summary>
    /// Whether a message is the refusal of a run the RunPod balance does not cover (as
    /// InsufficientBalanceException words it), recognised by its fixed wording around the amounts.
    /// </summary>
    public static bool IsBalanceRefusal(string? message) =>
        message is not null
        && System.Text.RegularExpressions.Regex.IsMatch(
            message,
            @"^Your RunPod balance is \$[0-9.]+, and this run needs \$[0-9.]+ before it starts\. Add at least \$[0-9.]+ of credit on RunPod, then start it again\.$");

    public static string Readout(decimal quoteUsd, decimal actualUsd) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "Quoted {0}; RunPod billed {1}.",
            RunPodCost.FormatRequired(quoteUsd),
            RunPodCost.FormatRequired(actualUsd));

    public static string ModelFetch(RentedModelFetch fetch)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        return string.Format(
            CultureInfo.InvariantCulture,
            "about {0} GB of model files, {1} minute{2} at {3} MB/s",
            fetch.Gigabytes,
            fetch.Minutes,
            fetch.Minutes == 1 ? string.Empty : "s",
            fetch.MegabytesPerSecond);
    }
}
