/*
 * Reads an island's capabilities through the control-plane client and never passes a null result
 * on to callers.
 */
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>Capabilities bounded by the signed-in account.</summary>
public sealed class ControlPlaneCalletecCloudCapabilityCatalog : ICalletecCloudCapabilityCatalog
{
    ICalletecSecureCloudControlPlaneClient _client;

    public ControlPlaneCalletecCloudCapabilityCatalog(ICalletecSecureCloudControlPlaneClient client)
        => _client = client;

    /// <summary>
    /// When the client returns null, the result is a default record for the requested islandId with
    /// true, false, 1 and an empty row list.
    /// </summary>
    public async Task<CalletecCloudIslandCapabilities> GetIslandAsync(string islandId, CancellationToken cancellationToken = default)
        => await _client.GetIslandCatalogAsync(islandId, cancellationToken).ConfigureAwait(false)
           ?? new CalletecCloudIslandCapabilities(islandId, true, false, 1, Array.Empty<CalletecCloudQualitySpeedRow>());
}
