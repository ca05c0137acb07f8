namespace Calletec.Infrastructure.RunPod;

/// <summary>Which rented cards this app offers: a training card needs at least <see cref="RentedMemoryFloorGb"/> of memory.</summary>
public static class GpuOfferPolicy
{
    /// <summary>The least memory, in GB, a rented training card may have.</summary>
    public const int RentedMemoryFloorGb = 32;

    public static bool MeetsRentedMemoryFloor(int memoryGb) => memoryGb >= RentedMemoryFloorGb;
}
