using Calletec.Core.Training;

namespace Calletec.Infrastructure.RunPod;

/// <summary>Which rented cards this app offers: a training card needs at least <see cref="RentedMemoryFloorGb"/> of memory.</summary>
public static class GpuOfferPolicy
{
    /// <summary>The least memory, in GB, a rented training card may have.</summary>
    public const int RentedMemoryFloorGb = 32;

    public static bool MeetsRentedMemoryFloor(int memoryGb) => memoryGb >= RentedMemoryFloorGb;

    /// <summary>
    /// Whether a run of <paramref name="profile"/> at <paramref name="resolution"/> may rent the
    /// card: it clears the rented memory floor and holds training with the most blocks swapped.
    /// </summary>
    public static GpuOfferVerdict Judge(IBaseModelProfile profile, RentableGpu card, int resolution)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(card);
        var needMb = HardwareMath.EstimatedVramMb(profile, resolution, profile.Vram.MaxSwapBlocks) + HardwareMath.HeadroomMb;
        return new GpuOfferVerdict(
            card.MemoryInGb >= RentedMemoryFloorGb && HardwareMath.CatalogueMemoryMb(card.MemoryInGb) >= needMb);
    }

    /// <summary>Whether a card of <paramref name="memoryGb"/> is a lesser card than one of <paramref name="thanMemoryGb"/>.</summary>
    public static bool IsLesserThan(double memoryGb, double thanMemoryGb)
        => HardwareMath.CatalogueMemoryMb(memoryGb) < HardwareMath.CatalogueMemoryMb(thanMemoryGb);
}

/// <summary>What <see cref="GpuOfferPolicy.Judge"/> says of one card.</summary>
/// <param name="CanRent">Whether the run may rent it.</param>
public readonly record struct GpuOfferVerdict(bool CanRent);
