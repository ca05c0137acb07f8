/*
 * The words a render session's store life is put into: a duration, what keeping the store costs,
 * and who ends it.
 */
using System.Globalization;

namespace Calletec.Infrastructure.RunPod;

public static class RenderSessionCopy
{
    /// <summary>A duration in words: "30 minutes", "1 hour", "2 hours 30 minutes"; short form when not <paramref name="full"/>.</summary>
    public static string DurationWords(TimeSpan span, bool full = true)
    {
        var minutes = (int)Math.Round(span.TotalMinutes);
        var hours = minutes / 60;
        minutes %= 60;
        string Unit(int n, string one, string shortForm) =>
            n.ToString(CultureInfo.InvariantCulture) + " " + (full ? (n == 1 ? one : one + "s") : shortForm);
        if (hours == 0)
            return Unit(minutes, "minute", "min");
        return minutes == 0 ? Unit(hours, "hour", "h") : Unit(hours, "hour", "h") + " " + Unit(minutes, "minute", "min");
    }

    /// <summary>What keeping the store costs, for the menu.</summary>
    public static string CostWords(RenderStoreLife life)
    {
        ArgumentNullException.ThrowIfNull(life);
        var monthly = "$" + RentedRunStore.MonthlyCostUsd.ToString("0.00", CultureInfo.InvariantCulture) + " a month";
        return life.IsUntilDeleted
            ? monthly + " for as long as it is kept"
            : monthly + ", billed only while it exists";
    }

    /// <summary>Who ends the store's life, as a sentence.</summary>
    public static string OwnerSentence(RenderStoreLife life)
    {
        ArgumentNullException.ThrowIfNull(life);
        if (life.IsUntilDeleted)
            return "The store stays on your RunPod account until you delete it here.";
        return life.QuietPeriod is { } quiet
            ? "Calletec deletes the store when " + DurationWords(quiet) + " pass with no frame rendered."
            : "Calletec deletes the store when it closes.";
    }
}
