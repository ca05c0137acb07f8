/*
 * Works out a worker's container disk in whole gigabytes from the bytes of model weights it will
 * carry. The registry form totals every declared artifact, and the catalogue form takes the
 * largest need across all profiles. Both end in the byte form, which rounds the weight up and adds
 * the fixed trainer and quiet-worker shares.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>Sizes the worker's container disk against what the worker brings on it, and only against that — the container disk is sized separately from the network volume.</summary>
public static class WorkerContainerDisk
{
    /// <summary>The trainer's share of the container disk in whole gigabytes, checkpoints included.</summary>
    public const int TrainerSavesGb = 20;

    /// <summary>The quiet worker's share of the root filesystem in whole gigabytes — a margin, not a measurement.</summary>
    public const int RunFilesGb = 6;

    /// <summary>
    /// Decimal gigabytes, so 14,000,000,000 bytes count as exactly 14.
    /// </summary>
    private const long BytesPerGb = 1_000_000_000L;

    /// <summary>The container disk size, in whole gigabytes, for every artifact the registry declares.</summary>
    /// <exception cref="ArgumentNullException">When the model registry is missing.</exception>
    public static int GigabytesFor(IModelRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        return GigabytesFor(ModelRegistryTotals.AllArtifactBytes(registry));
    }

    /// <summary>The container disk size, in whole gigabytes, the largest of the catalogue's profiles needs; zero for a catalogue with no profile.</summary>
    /// <exception cref="ArgumentNullException">When the catalogue is missing.</exception>
    public static int GigabytesFor(IBaseModelCatalogue models)
    {
        ArgumentNullException.ThrowIfNull(models);

        // Starting at zero is what makes an empty catalogue answer zero rather than the 27 GB even
        // a weightless profile gets.
        var largest = 0;
        foreach (var profile in models.Profiles)
        {
            // Each profile is sized through its own registry and the byte form, so the result is
            // the single largest profile's need, not a sum.
            largest = Math.Max(largest, GigabytesFor(ModelRegistry.For(profile)));
        }

        return largest;
    }

    /// <summary>The container disk size, in whole gigabytes, for a weight of <paramref name="weightBytes"/> the worker brings: the weight and its 64 MiB stage margin rounded up to whole gigabytes, plus the trainer share and the quiet worker's share.</summary>
    /// <exception cref="ArgumentOutOfRangeException">When the weight is negative.</exception>
    /// <exception cref="InvalidOperationException">When the sum is below the 1 GB RunPod accepts.</exception>
    public static int GigabytesFor(long weightBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(weightBytes);

        // The weight and its 64 MiB stage margin rounded up by the divisor; checked arithmetic makes an oversized result an exception and not a wrap.
        var weightGigabytes = (weightBytes + 67_108_864L + BytesPerGb - 1L) / BytesPerGb;
        // For 14,000,000,000 bytes, 14,067,108,864 plus 999,999,999 divided by 10^9 is 15, giving
        // 15 + 20 + 6 = 41. A zero weight still rounds its margin up to 1 and gives 27.
        var ceiling = weightGigabytes + TrainerSavesGb + RunFilesGb;
        if (ceiling < 1L)
        {
            throw new InvalidOperationException($"A container disk of {ceiling} GB is below the 1 GB RunPod accepts.");
        }

        // The cast is the checked step: a ceiling above int.MaxValue throws OverflowException
        // here.
        return checked((int)ceiling);
    }
}
