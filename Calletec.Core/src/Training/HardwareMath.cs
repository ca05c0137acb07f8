/*
 * The memory, disk, processor and time arithmetic training plans and readiness rows rest on. The
 * VRAM figures come from the base model profile; the rented-card pace comes from the table of
 * cards training was measured on.
 */
namespace Calletec.Core.Training;

/// <summary>A card training was timed on.</summary>
public sealed record MeasuredCard(string Name, string ShortName, double MemoryGb, double SecondsPerStep);

/// <summary>Hardware arithmetic for training.</summary>
public static class HardwareMath
{
    /// <summary>The least the raw model file weighs when it is whole.</summary>
    public const long RawModelMinimumBytes = 26_283_332_608;

    /// <summary>Work drive space (GB) below which training cannot run, and below which it is tight.</summary>
    public const double DiskFailGb = 25, DiskWarnGb = 60;

    /// <summary>Logical processors below which training cannot run, and below which it is slow.</summary>
    public const int CpuFailThreads = 4, CpuWarnThreads = 8;

    /// <summary>Memory a card keeps free for the driver and the desktop.</summary>
    public const int HeadroomMb = 512;

    /// <summary>Seconds a step takes with nothing swapped, and what each swapped block adds.</summary>
    public const double ReferenceSecondsPerStep = 4.0, SecondsPerSwappedBlock = 0.15;

    /// <summary>Minutes a rented run spends starting up before its first step.</summary>
    public const int RentedStartupMinutes = 5;

    /// <summary>The rented cards training was timed on.</summary>
    public static IReadOnlyList<MeasuredCard> MeasuredCards { get; } =
    [
        new("NVIDIA GeForce RTX 4090", "RTX 4090", 24, 3.2),
        new("NVIDIA GeForce RTX 5090", "RTX 5090", 32, 2.4),
        new("NVIDIA RTX A6000", "RTX A6000", 48, 4.0),
        new("NVIDIA L40S", "L40S", 48, 2.9),
        new("NVIDIA A100 80GB PCIe", "A100 80GB", 80, 2.2),
        new("NVIDIA H100 80GB HBM3", "H100 80GB", 80, 1.5),
    ];

    /// <summary>The card memory training needs at the most blocks swapped.</summary>
    public static int MinTotalVramMb(IBaseModelProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return EstimatedVramMb(profile, profile.Vram.BaselineResolution, profile.Vram.MaxSwapBlocks) + HeadroomMb;
    }

    /// <summary>The card memory that holds every block at the baseline resolution.</summary>
    public static int ZeroSwapVramMb(IBaseModelProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return EstimatedVramMb(profile, profile.Vram.BaselineResolution, 0) + HeadroomMb;
    }

    /// <summary>The memory training holds at a resolution with so many blocks swapped.</summary>
    public static int EstimatedVramMb(IBaseModelProfile profile, int resolution, int blocksToSwap)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var vram = profile.Vram;
        var blocks = Math.Clamp(blocksToSwap, 0, vram.MaxSwapBlocks);
        // Activations grow with the pixel count: at the baseline edge they add nothing extra, at
        // twice the edge they add ActivationMbAtBaseline three times over.
        var scale = Math.Pow(resolution / (double)Math.Max(1, vram.BaselineResolution), 2) - 1;
        var activations = (int)Math.Round(vram.ActivationMbAtBaseline * scale / 3.0);
        return vram.ZeroSwapVramMb - blocks * vram.PerBlockMb + activations;
    }

    /// <summary>The fewest blocks to swap so training fits the memory at hand; the most when nothing fits.</summary>
    public static int RecommendedBlockSwap(IBaseModelProfile profile, int resolution, int availableVramMb)
    {
        ArgumentNullException.ThrowIfNull(profile);
        for (var blocks = 0; blocks <= profile.Vram.MaxSwapBlocks; blocks++)
        {
            if (EstimatedVramMb(profile, resolution, blocks) + HeadroomMb <= availableVramMb)
                return blocks;
        }

        return profile.Vram.MaxSwapBlocks;
    }

    /// <summary>Seconds per step at a swap depth, on the reference profile pace.</summary>
    public static double SecondsPerStep(int blocksToSwap)
        => ReferenceSecondsPerStep + Math.Max(0, blocksToSwap) * SecondsPerSwappedBlock;

    /// <summary>Fail below the least memory training runs in, Warn below the comfortable size.</summary>
    public static ResourceTier VramTier(IBaseModelProfile profile, int totalMb)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (totalMb < MinTotalVramMb(profile)) return ResourceTier.Fail;
        return totalMb < profile.Vram.ComfortVramMb ? ResourceTier.Warn : ResourceTier.Pass;
    }

    /// <summary>The most host memory block swap may take for this profile.</summary>
    public static int HostSwapBudgetMb(IBaseModelProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.Vram.MaxSwapBlocks * profile.Vram.PerBlockMb;
    }

    /// <summary>Fail when host memory cannot hold the swapped blocks and 8 GB besides, Warn below 16 GB besides.</summary>
    public static ResourceTier HostRamTier(IBaseModelProfile profile, long totalRamMb)
    {
        var budget = HostSwapBudgetMb(profile);
        if (totalRamMb < budget + 8192) return ResourceTier.Fail;
        return totalRamMb < budget + 16384 ? ResourceTier.Warn : ResourceTier.Pass;
    }

    public static ResourceTier HostCpuTier(int logicalProcessors)
        => logicalProcessors < CpuFailThreads ? ResourceTier.Fail
            : logicalProcessors < CpuWarnThreads ? ResourceTier.Warn : ResourceTier.Pass;

    public static ResourceTier DiskTier(double freeGb)
        => freeGb < DiskFailGb ? ResourceTier.Fail : freeGb < DiskWarnGb ? ResourceTier.Warn : ResourceTier.Pass;

    /// <summary>The bytes one saved version (LoRA file) takes per unit of network rank.</summary>
    public const long LoraBytesPerRank = 10L * 1024 * 1024;

    /// <summary>
    /// The work-drive room a run's saved versions take: one LoRA file per saved epoch, plus the
    /// trainer state it keeps to be taken up again unless it continues from a saved state
    /// (<paramref name="resume"/>, the worker's resume plan, not null).
    /// </summary>
    public static long TrainingDiskBytes(TrainingSettings settings, object? resume = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var saves = (long)Math.Ceiling(Math.Max(1, settings.MaxTrainEpochs) / (double)Math.Max(1, settings.SaveEveryNEpochs));
        var lora = LoraBytesPerRank * Math.Max(1, settings.NetworkDim);
        return saves * lora + (resume is null ? 2 * lora : 0);
    }

    /// <summary>Whether the raw model file is big enough to be whole.</summary>
    public static bool RawModelComplete(long sizeBytes) => sizeBytes >= RawModelMinimumBytes;

    /// <summary>A catalogue's memory in GB as whole MB.</summary>
    public static int CatalogueMemoryMb(double memoryGb) => (int)Math.Round(memoryGb * 1024);

    /// <summary>The measured card a catalogue name or id names, or null.</summary>
    public static MeasuredCard? MeasuredCardFor(string? card)
    {
        if (string.IsNullOrWhiteSpace(card)) return null;
        var name = card.Trim();
        return MeasuredCards.FirstOrDefault(m =>
            string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(m.ShortName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The slowest measured card with no more memory than given, or null.</summary>
    public static MeasuredCard? SlowestMeasuredCardAtOrBelow(double memoryGb)
        => MeasuredCards.Where(m => m.MemoryGb <= memoryGb).OrderByDescending(m => m.SecondsPerStep).FirstOrDefault();

    /// <summary>Minutes a rented run takes at a pace, start-up included; null when there is nothing to time.</summary>
    public static int? RentedEstimateMinutesAtPace(double secondsPerStep, int totalSteps)
        => totalSteps < 1 || !(secondsPerStep > 0) || double.IsInfinity(secondsPerStep)
            ? null
            : RentedStartupMinutes + (int)Math.Ceiling(totalSteps * secondsPerStep / 60.0);

    /// <summary>Minutes a rented run takes on a measured card; null for an unmeasured one.</summary>
    public static int? RentedEstimateMinutes(string? card, int totalSteps)
        => MeasuredCardFor(card) is { } measured ? RentedEstimateMinutesAtPace(measured.SecondsPerStep, totalSteps) : null;
}
