/*
 * Whether a drive may keep the work: a drive that cannot keep work (a file system the trainer's
 * files cannot live on) refuses whatever its space; any other drive reads by its free space
 * against the training disk floors.
 */
using Calletec.Core.Training;

namespace Calletec.Infrastructure.Hardware;

public static class VolumeRefusal
{
    public static ResourceTier StorageTier(double freeGb, bool canKeepWork)
        => canKeepWork ? HardwareMath.DiskTier(freeGb) : ResourceTier.Fail;
}
