/*
 * Turns the memory other programs hold on the graphics card into one or two plain sentences about
 * the training plan. Advise asks HardwareMath for the swap depth that fits what is free now and
 * the depth that would fit with the held memory given back. It turns both depths into whole
 * minutes over the same step count and then gives one verdict: closing apps would not help, the
 * held memory costs nothing, or it adds swapped blocks and time. The optional monitor sentence
 * depends only on the card's display facts.
 */
using System.Globalization;

namespace Calletec.Core.Training;

/// <summary>
/// What other programs holding the card's memory costs a plan, in the consequences
/// the user acts on rather than in megabytes.
/// </summary>
public static class TrainingVramAdvice
{
    /// <summary>
    /// Below this much memory held by others, nothing is said.
    /// </summary>
    public const int MinHeldMbToMention = 200;

    /// <summary>
    /// Returns the sentences to show, or nothing when other programs hold too
    /// little of the card to matter.
    /// </summary>
    /// <param name="freeMb">
    /// What is free now — below <see cref="TrainingGpuContext.TotalMb"/> by
    /// what other programs hold.
    /// </param>
    /// <remarks>
    /// The time comparison is against this plan with the held memory back — the
    /// same resolution, repeats and step cap, only the swap depth a clear card
    /// would allow.
    /// </remarks>
    public static IReadOnlyList<string> Advise(
        IBaseModelProfile profile,
        int includedImages,
        TrainingSettings settings,
        int freeMb,
        TrainingGpuContext gpu)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(settings);

        // No card, or a card reporting no total, gets no advice rather than a guess.
        if (gpu is null || gpu.TotalMb <= 0)
            return [];

        var held = GpuHeldMb.FromUsed(gpu.TotalMb, gpu.UsedMb);
        if (held < MinHeldMbToMention)
            return [];

        var advice = new List<string>();

        // The one remedy worth naming when the monitor sits on the only CUDA card
        // and an integrated adapter could take it over.
        if (gpu.DrivesADisplay && gpu.CudaGpuCount == 1
            && gpu.HasIntegratedDisplayAdapter)
        {
            advice.Add(
                "Your monitor is on this card. Moving it to the integrated graphics "
                + "in Windows display settings frees almost all of that memory — "
                + "Calletec will not change anything for you.");
        }

        var blocksNow = HardwareMath.RecommendedBlockSwap(profile, settings.Resolution, freeMb);

        // A clear card would have what is free plus what others hold, never more
        // than the card's whole memory.
        var cleanFree = Math.Min(gpu.TotalMb, freeMb + held);
        var blocksClean = HardwareMath.RecommendedBlockSwap(profile, settings.Resolution, cleanFree);

        // Repeats and epochs below one count as one. For example, 20 images with 10 repeats and 8
        // epochs give 200 steps, then 1600 before CapSteps.
        var steps = (int)Math.Ceiling(
            includedImages * (double)Math.Max(1, settings.NumRepeats));
        var totalSteps = settings.CapSteps(steps
            * Math.Max(1, settings.MaxTrainEpochs));

        // These compare the two plans; they are not a forecast.
        var minutesNow = PlanMinutes(totalSteps, blocksNow);
        var minutesClean = PlanMinutes(totalSteps, blocksClean);

        // Each check returns early, so apart from the monitor line only one sentence is ever
        // added.
        if (ClosingAppsWouldNotHelp(profile, settings.Resolution,
            blocksNow, blocksClean, cleanFree))
        {
            advice.Add(
                $"Other apps hold about {FormatGb(held)} of this card's memory, but "
                + "closing them would not change this plan — the next step down still "
                + "does not fit even when the card is clear.");
            return advice;
        }

        if (blocksNow == blocksClean && minutesNow == minutesClean)
        {
            advice.Add(
                $"Other apps hold about {FormatGb(held)} of this card's memory. "
                + "At this swap level that costs almost no extra time — leave the machine alone "
                + "while training runs so opening or closing apps does not stall steps.");
            return advice;
        }

        var extraBlocks = blocksNow - blocksClean;
        // One extra block reads "adds 1 swapped block" and three read "adds 3 swapped blocks".
        var blocksPhrase = extraBlocks > 0
            ? $"adds {extraBlocks.ToString(CultureInfo.InvariantCulture)} swapped block{(extraBlocks == 1 ? "" : "s")}"
            : "does not change block swap";

        var costPhrase = DescribeTimeCost(minutesNow, minutesClean);
        advice.Add(
            $"Other apps hold about {FormatGb(held)} of this card's memory, which {blocksPhrase} and "
            + $"makes training {costPhrase}.");

        return advice;
    }

    /// <summary>
    /// Whether even a clear card could not go one swap depth below the current one.
    /// </summary>
    private static bool ClosingAppsWouldNotHelp(
        IBaseModelProfile profile, int resolution, int blocksNow, int blocksClean, int cleanFree)
    {
        if (blocksClean < blocksNow)
            return false;

        if (blocksClean <= 0)
            return false;

        var depthBelowClean = blocksClean - 1;
        // Example: both plans need 8 blocks, and the estimate at 7 blocks is 25000 MB against
        // 24000 MB clean free. Even a clear card cannot step down, so the advice says closing apps
        // would not help.
        return HardwareMath.EstimatedVramMb(profile, resolution, depthBelowClean) > cleanFree;
    }

    /// <summary>
    /// Whole minutes, so the advice reads in the same rounded time the user is
    /// shown elsewhere.
    /// </summary>
    private static int PlanMinutes(int totalSteps, int blocksToSwap)
    {
        var seconds = HardwareMath.SecondsPerStep(blocksToSwap);
        // Example: 45 steps at 2 seconds each is 90 seconds, or 1.5 minutes, which rounds to even
        // as 2.
        return (int)Math.Round(totalSteps * seconds / 60.0, MidpointRounding.ToEven);
    }

    /// <summary>
    /// How much longer the current plan takes than the clear-card plan. Below one
    /// percent is said as such rather than as "0%", and without a clear-card time
    /// the difference is given in minutes.
    /// </summary>
    private static string DescribeTimeCost(int minutesNow, int minutesClean)
    {
        if (minutesNow <= minutesClean)
            return "about the same time";

        var extraMinutes = minutesNow - minutesClean;
        if (minutesClean <= 0)
            return $"about {extraMinutes.ToString(CultureInfo.InvariantCulture)} minutes longer";

        var percent = (double)minutesNow / minutesClean;

        // Under one percent is not stated as "0% longer".
        if (percent < 1.01)
            return "less than 1% longer";

        // Example: 66 against 60 minutes is a ratio of 1.1, or 10%, and with 6 extra minutes it
        // reads "about 10% longer (6 minutes)". Under 2 extra minutes the minute count is left
        // out.
        var rounded = (int)Math.Round((percent - 1d) * 100d, MidpointRounding.AwayFromZero);
        return rounded < 1
            ? "less than 1% longer"
            : extraMinutes < 2
                ? $"about {rounded.ToString(CultureInfo.InvariantCulture)}% longer"
                : $"about {rounded.ToString(CultureInfo.InvariantCulture)}% longer"
                  + $" ({extraMinutes.ToString(CultureInfo.InvariantCulture)} minutes)";
    }

    /// <summary>
    /// Megabytes as gigabytes with at most one decimal.
    /// </summary>
    private static string FormatGb(int megabytes)
        => (megabytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " GB";
}
