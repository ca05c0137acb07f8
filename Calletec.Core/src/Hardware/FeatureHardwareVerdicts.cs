/*
 * Turns an activity's declared ResourceNeed and the machine's reported figures into one fit and
 * one explanatory sentence. Judge tests in a fixed order: an unread card, then graphics memory
 * below the minimum, then work-drive space below the minimum, and any of these returns CloudOnly
 * at once. Past those tests, shortfalls against the comfortable memory, the comfortable disk
 * figure and the system memory are gathered as warnings and joined into one reason. Sizes reach
 * the text through helpers that round needs up and capacities down to a tenth of a gigabyte.
 */
using System.Globalization;
using Calletec.Core.Cloud.IslandCapabilities;

namespace Calletec.Core.Hardware;

/// <summary>
/// What this computer is known to have, before the check reads either thing.
/// </summary>
/// <param name="TotalVramMb">
/// The card's memory in MiB. <see langword="null"/> when no graphics card was read — no
/// backend, no NVIDIA card, or a card whose memory did not read back as numbers; because a
/// reading that came back empty does not mean the card has no memory.
/// </param>
/// <param name="DiskFreeGb">The work drive's free space in GB; <see langword="null"/> when it was not read.</param>
/// <param name="TotalRamMb">System memory in MiB; <see langword="null"/> when it was not read.</param>
/// <param name="FreeVramMb">The card's <em>free</em> memory in MiB, when its backend reported one; otherwise <see langword="null"/>.</param>
/// <param name="CardUnread">
/// Whether a card was seen but its characteristics could not be read; it only changes the
/// reason a verdict gives when the card's memory is unknown.
/// </param>
public sealed record MachineResources(
    int? TotalVramMb,
    double? DiskFreeGb,
    int? TotalRamMb,
    int? FreeVramMb = null,
    bool CardUnread = false);

/// <summary>
/// What this machine can run, in the vocabulary every feature surface already speaks.
/// </summary>
public enum FeatureHardwareFit
{
    /// <summary>Runs on this machine at full size and speed.</summary>
    RunsHere,

    /// <summary>Runs here, but the reason is worth a reader's look (an estimate, the big size).</summary>
    RunsHereWithWarning,

    /// <summary>This machine cannot run it; the cloud can, if the reader opts in.</summary>
    CloudOnly,
}

/// <summary>
/// The answer to "can this machine run this activity, and where else could it go".
/// </summary>
/// <param name="Need">What the activity declares it needs — the estimator's own figures.</param>
/// <param name="Fit">The verdict the status chip shows.</param>
/// <param name="Reason">
/// One sentence saying why this machine is or is not enough — the card's memory against the
/// need, the work drive's free space against it, or the system memory against it.
/// </param>
/// <param name="CloudRows">
/// What the cloud runs this feature on — the office's own offer rows, filtered to the ones
/// available in the cloud. Empty off the cloud verdict, and empty on it too while
/// nothing was read from the office.
/// </param>
public sealed record FeatureHardwareVerdict(
    ResourceNeed Need,
    FeatureHardwareFit Fit,
    string Reason,
    IReadOnlyList<IslandCapabilityDesktopRow> CloudRows);

/// <summary>
/// The verdict, as one shared consumers can all read.
/// </summary>
public static class FeatureHardwareVerdicts
{
    /// <summary>
    /// Judges whether <paramref name="machine"/> can run an activity with <paramref name="need"/>.
    /// </summary>
    /// <remarks>
    /// A card whose memory is unknown sends the activity to the cloud, its reason saying why;
    /// a work drive or system memory that was not read never turns a run down or warns.
    /// </remarks>
    public static FeatureHardwareVerdict Judge(ResourceNeed need, MachineResources machine)
    {
        ArgumentNullException.ThrowIfNull(need);
        ArgumentNullException.ThrowIfNull(machine);

        // Memory, from the card. A reading that arrived empty ("card present, memory not
        // read") is treated as unknown, not as "0 MiB".
        var gpuUnknown = machine.TotalVramMb == null;
        // This is already display text, reused by both of the cloud reasons below.
        var needGb = NeedGb(need.MinimumVramMb);
        var memoryName = need.VramIsFreeMemory ? "free GPU memory" : "GPU memory";
        var memoryNeed = $"{need.Activity} needs {needGb} GB of {memoryName}";
        // Unknown memory stops the check here, before any disk or RAM test, so even a machine with
        // ample disk goes to the cloud; CardUnread only chooses which sentence is shown.
        if (gpuUnknown)
        {
            return Verdict(need, FeatureHardwareFit.CloudOnly,
                machine.CardUnread
                    ? $"{memoryNeed}; Calletec could not read this computer's graphics card, so it cannot say whether the card has it."
                    : $"{memoryNeed}; this computer has no NVIDIA graphics card Calletec can use.");
        }

        // The figure the memory test reads: when the estimate asks for free memory and the
        // backend reported one, the card's free memory is the one to test — a card with
        // little of it free beside a game cannot run a job, whatever the card's size.
        // Anything else reads the card's own memory.
        var testFreeMemory = need.VramIsFreeMemory && machine.FreeVramMb is not null;
        // Both null-forgiving reads hold: testFreeMemory requires FreeVramMb to be set, and
        // gpuUnknown was false above, so TotalVramMb is set.
        var machineVramMb = testFreeMemory ? machine.FreeVramMb!.Value : machine.TotalVramMb!.Value;
        // For example, 6144 MiB free reads "this card has 6 GB free".
        var machineVram = $"this card has {HasGb(machineVramMb)} GB" + (testFreeMemory ? " free" : string.Empty);

        // The test uses raw MiB, not the rounded text: a need of 8192 against 8000 gives CloudOnly
        // with "needs 8 GB …; this card has 7.8 GB".
        if (machineVramMb < need.MinimumVramMb)
        {
            return Verdict(need, FeatureHardwareFit.CloudOnly, $"{memoryNeed}; {machineVram}.");
        }

        // Disk: unknown when the work drive cannot be read. When read, the free space is
        // compared the same way the memory is.
        var diskFreeGb = machine.DiskFreeGb;
        // Both figures must be present; a drive that was not read, or a need with no disk figure,
        // skips the test. For example, a need of 20 against 12.35 free reads "it has 12.3 GB".
        if (need.DiskFreeGb is { } diskNeeded && diskFreeGb is { } diskFree && diskFree < diskNeeded)
        {
            return Verdict(need, FeatureHardwareFit.CloudOnly,
                $"{need.Activity} needs {Up(diskNeeded)} GB free on the work drive; it has {Down(diskFree)} GB. " +
                "Free some space to run it here.");
        }

        // Warnings gather in a fixed order, graphics memory then disk then system memory, and
        // every one found is reported in the same reason.
        var warnings = new List<string>();
        // This compares the same figure the minimum test used, free or total memory, against the
        // comfortable need.
        if (machineVramMb < need.ComfortableVramMb)
        {
            warnings.Add(
                $"{need.Activity} runs here, more slowly: it runs best with {NeedGb(need.ComfortableVramMb)} GB of {memoryName}; {machineVram}.");
        }

        if (need.ComfortableDiskFreeGb is { } comfortableDisk && diskFreeGb is { } free && free < comfortableDisk)
        {
            warnings.Add(
                $"{need.Activity} runs best with {Up(comfortableDisk)} GB free on the work drive; it has {Down(free)} GB.");
        }

        // A RAM figure that was not read never warns, and too little RAM only ever warns; it never
        // sends the activity to the cloud.
        if (need.RamMb is { } ramNeed && machine.TotalRamMb is { } ram && ram < ramNeed)
        {
            warnings.Add($"{need.Activity} runs best with {NeedGb(ramNeed)} GB of system memory; this computer has {HasGb(ram)} GB.");
        }

        if (warnings.Count > 0)
        {
            return Verdict(need, FeatureHardwareFit.RunsHereWithWarning, string.Join(" ", warnings));
        }

        // This is reached only when every test has passed, and it quotes the minimum need, not the
        // comfortable one.
        return Verdict(need, FeatureHardwareFit.RunsHere,
            $"{need.Activity} runs on this computer: it needs {NeedGb(need.MinimumVramMb)} GB of {memoryName} and {machineVram}.");
    }

    private static FeatureHardwareVerdict Verdict(ResourceNeed need, FeatureHardwareFit fit, string reason)
    {
        // Judge always attaches an empty row list here; cloud rows are added later, in
        // FeatureHardwareCheck.Check, through a with-expression.
        return new(need, fit, reason, Array.Empty<IslandCapabilityDesktopRow>());
    }

    // Mebibytes shown as binary gigabytes, rounded to the tenth: up for needs and down for
    // what the machine has, so a shown need never reads as met by a shown capacity when it
    // is not.
    private static string NeedGb(int mib) => Up(mib / 1024d);

    /// <summary>
    /// This takes the same path as NeedGb but floors: 6000 MiB is about 5.86 GB and shows as 5.8,
    /// where NeedGb would show 5.9.
    /// </summary>
    private static string HasGb(int mib) => Down(mib / 1024d);

    /// <summary>
    /// Rounding gb×10 to six decimals first keeps a product that lands a hair above a whole tenth
    /// from ceiling to the next tenth; "0.#" drops a trailing zero. For example, 8192 MiB gives
    /// "8", and 8200 MiB (8.008 GB) gives "8.1".
    /// </summary>
    private static string Up(double gb) => (Math.Ceiling(Math.Round(gb * 10, 6)) / 10).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// This mirrors Up: the six-decimal round keeps a product a hair below a whole tenth from
    /// flooring to the tenth beneath it.
    /// </summary>
    private static string Down(double gb) => (Math.Floor(Math.Round(gb * 10, 6)) / 10).ToString("0.#", CultureInfo.InvariantCulture);
}
