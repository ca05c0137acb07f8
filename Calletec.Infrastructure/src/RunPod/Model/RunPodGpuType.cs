/*
 * Models one GPU type as an immutable record of price, stock, data centre capacity and CUDA
 * support, and answers whether it can be used with a required minimum CUDA version. The check
 * scans the reported CUDA versions once and stops at the first match.
 */
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// A GPU type as offered by RunPod, together with its current price, availability, the data
/// centres holding it and the CUDA versions reported for it.
/// </summary>
/// <param name="Id">The <c>gpuTypeId</c>, e.g. <c>"NVIDIA A100 80GB PCIe"</c>.</param>
/// <param name="Pool">The capacity pool this GPU belongs to, e.g. <c>"Ampere_80"</c>.</param>
/// <param name="Manufacturer">The GPU vendor, e.g. <c>"Nvidia"</c> or <c>"Amd"</c>.</param>
/// <param name="Memory">GPU memory in gigabytes.</param>
/// <param name="Secure">Whether the type is offered on secure (data centre) capacity.</param>
/// <param name="Community">Whether the type is offered on community nodes.</param>
/// <param name="Price">Hourly pricing per compute kind.</param>
/// <param name="MaxCount">The maximum number of this type per (serverless) endpoint.</param>
/// <param name="Availability">Availability of the type.</param>
/// <param name="DataCenters">Which data centres currently have capacity for the type.</param>
/// <param name="CudaVersions">CUDA versions reported for this type; <see langword="null"/> if unknown.</param>
public sealed partial record RunPodGpuType(
    string Id,
    string Name,
    string Pool,
    string Manufacturer,
    int Memory,
    bool Secure,
    bool Community,
    RunPodGpuPrice Price,
    RunPodGpuMaxCount MaxCount,
    RunPodAvailability Availability,
    IReadOnlyList<RunPodDataCenterStock> DataCenters,
    IReadOnlyList<RunPodCudaVersion> CudaVersions)
{
    /// <summary>
    /// Returns whether the type is available with a CUDA version of at least <paramref name="minimum"/>.
    /// <see langword="null"/> when no CUDA versions are known.
    /// </summary>
    public bool? IsAvailableWithCudaAtLeast(Version minimum)
    {
        ArgumentNullException.ThrowIfNull(minimum);
        // A missing list gives null, meaning unknown, rather than false, so callers can tell "no
        // data" apart from "no match". An empty list skips the loop and gives false.
        if (CudaVersions is null)
            return null;

        foreach (var cudaVersion in CudaVersions)
        {
            // An entry counts only if it is available and its string parses as a Version.
            // Unparsable strings are skipped rather than thrown. For example, with minimum 12.1,
            // an available "12.4" returns true, while "11.8" or an unavailable "12.4" does not.
            if (cudaVersion.Available && Version.TryParse(cudaVersion.Version, out var version) && version >= minimum)
                return true;
        }

        // Reached when no entry is both available and at least the minimum.
        return false;
    }
}
