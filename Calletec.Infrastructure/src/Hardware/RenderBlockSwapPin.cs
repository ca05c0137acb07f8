/*
 * How many transformer blocks a local render swaps to host memory on the card it is pinned to:
 * the fewest that let the base model fit the card's free memory at the baseline resolution. No
 * probe, no card or an unreadable card gives 0 (the renderer's own default).
 */
using Calletec.Core.Training;

namespace Calletec.Infrastructure.Hardware;

public static class RenderBlockSwapPin
{
    public static int Resolve(IHardwareProbe? probe, int? cudaDevice)
    {
        if (probe is null)
            return 0;

        HardwareSnapshot snapshot;
        try
        {
            snapshot = BoundedGpuRead.Read(probe, BoundedGpuRead.DefaultDeadline);
        }
        catch (TimeoutException)
        {
            return 0;
        }

        var card = snapshot.Gpus.FirstOrDefault(gpu => gpu.Index == cudaDevice) ?? snapshot.PrimaryGpu;
        if (card is null)
            return 0;

        var profile = new Krea2Profile();
        return HardwareMath.RecommendedBlockSwap(profile, profile.Vram.BaselineResolution, card.FreeMb);
    }
}
