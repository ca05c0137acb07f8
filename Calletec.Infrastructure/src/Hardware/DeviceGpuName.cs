/*
 * Maps a hardware snapshot to the display name of the GPU in use, with the same precedence the
 * device pin applies: a forced index, then a lone card, then the chooser over the stored
 * selection. It reads nothing but the snapshot and the forced index, so it caches nothing.
 */
using Calletec.Core.Hardware;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Resolves the name of the GPU the server runs on, for display.
/// </summary>
public static class DeviceGpuName
{
    /// <summary>The adapter name for <paramref name="snapshot"/>, or <see langword="null"/> for no usable device.</summary>
    /// <remarks>
    /// <para>
    /// A forced device index wins when it names a present GPU; a single GPU is its own answer. Otherwise the
    /// chooser (<see cref="GpuChoiceResolver.Resolve"/>) picks the device, falling back to the lowest index.
    /// </para>
    /// <para>
    /// Reading lazily answers the question at the time of asking, so a GPU that has since moved reads its
    /// current name here rather than a recorded one.
    /// </para>
    /// </remarks>
    public static string? Of(HardwareSnapshot snapshot, GpuSelection? stored) => Of(snapshot, stored, GpuDevicePin.Forced());

    /// <summary>Test seam: the production wrapper supplies the process-wide forced index (<see cref="GpuDevicePin.Forced"/>).</summary>
    internal static string? Of(HardwareSnapshot snapshot, GpuSelection? stored, int? forced)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        IReadOnlyList<GpuInfo> gpus = snapshot.Gpus;
        if (gpus.Count == 0)
        {
            return null;
        }

        // A forced index that matches no present GPU is ignored, and selection carries on as if
        // none were set.
        if (forced is { } pinned)
        {
            GpuInfo? matched = gpus.FirstOrDefault(gpu => gpu.Index == pinned);
            if (matched is not null)
            {
                return NonBlank(matched.Name);
            }
        }

        if (gpus.Count == 1)
        {
            return NonBlank(gpus[0].Name);
        }

        GpuCandidate[] candidates = gpus
            .Select(gpu => new GpuCandidate(gpu.Index, gpu.Name, gpu.TotalMb, gpu.FreeMb, gpu.ComputeCapability, gpu.DrivesADisplay))
            .ToArray();
        // If the chooser returns no index, or one missing from the snapshot, the lowest-index GPU
        // is used; with GPUs 0 and 1 and a choice of 3, GPU 0 is named.
        int? chosen = GpuChoiceResolver.Resolve(stored, candidates).Index;
        GpuInfo? fallback = chosen is { } index
            ? gpus.FirstOrDefault(gpu => gpu.Index == index)
            : null;

        fallback ??= gpus.OrderBy(gpu => gpu.Index).First();
        return NonBlank(fallback.Name);
    }

    /// <summary>
    /// A blank adapter name yields null even though a device exists.
    /// </summary>
    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
