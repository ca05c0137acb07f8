/*
 * Words about Calletec Cloud jobs shared by the screens that start them: the cost question asked
 * before credits are spent, and what a failed job's terminal reason says about the credits.
 */
using System.Globalization;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Words for a paid Calletec Cloud job.</summary>
public static class CalletecCloudCopy
{
    /// <summary>The cost question's heading, named by the act the confirm button performs.</summary>
    public static string CostAskHeading(string act) => $"{act} with Calletec Cloud?";

    /// <summary>The cost question's body: what the job is and the credits it takes.</summary>
    public static string CostAskBody(string what, decimal credits) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{what} takes {credits:0.##} {(credits == 1m ? "credit" : "credits")} from your Calletec Cloud balance.");

    /// <summary>
    /// The line for a failed training whose terminal reason Calletec Cloud names, or
    /// <see langword="null" /> for any other reason.
    /// </summary>
    public static string? FailedTrainingLine(string? terminalReason) => terminalReason switch
    {
        "photographs_unreadable" => "Calletec Cloud could not read your photographs, so the training stopped. No credits were spent. Choose other photographs, then press Start training again.",
        "screened" => "Calletec Cloud did not accept these photographs for a training. No credits were spent.",
        "unsupported_kind" => "Calletec Cloud needs a newer Calletec to train this. Update Calletec, then try again. No credits were spent.",
        _ => null,
    };

    /// <summary>
    /// Whether a failed job's credits were spent: true when it ran out its time, false when it
    /// stopped before it cost anything, <see langword="null" /> when the reason does not say.
    /// </summary>
    public static bool? FailedJobSpentCredits(string? terminalReason) => terminalReason switch
    {
        "expired" or "timeout" or "timed_out" => true,
        "cancelled" or "no_tier" or "cloud_unavailable" or "start_unanswered" or "awaiting_inputs" => false,
        _ => null,
    };
}
