/*
 * Decides where a render runs from the card this computer would render on: locally when the
 * pinned card (the largest when none is pinned) holds the base model with every block it may
 * swap swapped out, otherwise on a rented card. No probe, or a probe that does not answer in
 * time, sends the render to the rented card with the reason.
 */
using System.Globalization;
using Calletec.Core.Training;

namespace Calletec.Infrastructure.Hardware;

public sealed class ProbedRenderRoad : IRenderRoad
{
    private readonly IHardwareProbe? _probe;
    private readonly Func<int?>? _pinnedGpuIndex;
    private readonly IBaseModelProfile _profile;

    public ProbedRenderRoad(IHardwareProbe? probe, Func<int?>? pinnedGpuIndex = null)
        : this(probe, pinnedGpuIndex, new Krea2Profile())
    {
    }

    internal ProbedRenderRoad(IHardwareProbe? probe, Func<int?>? pinnedGpuIndex, IBaseModelProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _probe = probe;
        _pinnedGpuIndex = pinnedGpuIndex;
        _profile = profile;
    }

    public async ValueTask<RenderRoadDecision> DecideAsync(CancellationToken cancellationToken = default)
    {
        if (_probe is null)
            return new RenderRoadDecision(false, "this computer's graphics card cannot be read");

        HardwareSnapshot snapshot;
        try
        {
            snapshot = await Task.Run(() => BoundedGpuRead.Read(_probe, BoundedGpuRead.DefaultDeadline), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new RenderRoadDecision(false, "this computer's graphics card did not answer");
        }

        var pinned = _pinnedGpuIndex?.Invoke();
        var card = snapshot.Gpus.FirstOrDefault(gpu => gpu.Index == pinned) ?? snapshot.PrimaryGpu;
        if (card is null)
            return new RenderRoadDecision(false, "this computer has no NVIDIA graphics card");

        var needed = HardwareMath.MinTotalVramMb(_profile);
        return card.TotalMb >= needed
            ? new RenderRoadDecision(true, string.Create(CultureInfo.InvariantCulture,
                $"{card.Name} holds {card.TotalMb} MB, enough to render here"))
            : new RenderRoadDecision(false, string.Create(CultureInfo.InvariantCulture,
                $"{card.Name} holds {card.TotalMb} MB; rendering needs {needed} MB"));
    }
}
