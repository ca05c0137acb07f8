/*
 * The lowest CUDA version a rented worker's driver must offer: the one the runtime manifest's
 * training wheels were built for (a "cuNNN" index reads as NN.N). An endpoint's GPU selection
 * carries it so RunPod never places the worker on a card whose driver is older.
 */
using System.Text.RegularExpressions;
using Calletec.Infrastructure.RunPod.Model;
using CalletecRuntime = Calletec.Runtime.Manifest.RuntimeManifest;

namespace Calletec.Infrastructure.RunPod.Provision;

public sealed partial record CudaConstraint(string? MinCudaVersion)
{
    /// <summary>The constraint the manifest's CUDA wheel index names; none when it names no version.</summary>
    public static CudaConstraint FromManifest(CalletecRuntime manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        Uri index;
        try
        {
            index = manifest.TrainingCudaIndexUrl;
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException)
        {
            return new CudaConstraint((string?)null);
        }

        var match = CudaTag().Match(index.AbsolutePath);
        if (!match.Success)
            return new CudaConstraint((string?)null);
        var digits = match.Groups[1].Value;
        return new CudaConstraint(digits[..^1] + "." + digits[^1..]);
    }

    /// <summary>The GPU selection an endpoint update or create carries for the pools.</summary>
    public RunPodGpuSelection ToGpuUpdate(IReadOnlyList<string> pools, IReadOnlyList<string>? excludedTypes = null)
    {
        ArgumentNullException.ThrowIfNull(pools);
        return new RunPodGpuSelection(
            pools,
            Count: null,
            ExcludedTypes: excludedTypes is { Count: > 0 } ? excludedTypes : null,
            AllowedCudaVersions: null,
            MinCudaVersion: MinCudaVersion);
    }

    [GeneratedRegex(@"cu(\d{3,4})", RegexOptions.IgnoreCase)]
    private static partial Regex CudaTag();
}
