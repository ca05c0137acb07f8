/*
 * Gives the desktop offer for an island, from the local GPU memory in megabytes and whether the
 * person opted into the cloud.
 */
namespace Calletec.Core.Cloud.IslandCapabilities;

public interface IIslandCapabilityOfferProvider
{
    IslandCapabilityDesktopOffer GetDesktopOffer(string islandId, int localVramMb, bool cloudOptIn);
}

public enum IslandCapabilityAvailability
{
    Local,
    Cloud,
}
