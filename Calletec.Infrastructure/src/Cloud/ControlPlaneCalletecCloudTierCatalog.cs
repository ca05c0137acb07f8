/*
 * Serves the tier catalog from the control-plane client through two entry points that differ only
 * in how a null catalog reaches the caller.
 */
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>Tier catalog from the secure cloud.</summary>
public sealed class ControlPlaneCalletecCloudTierCatalog : ICalletecCloudTierCatalog, ICalletecCloudTierCatalogRead
{
    ICalletecSecureCloudControlPlaneClient _client;

    public ControlPlaneCalletecCloudTierCatalog(ICalletecSecureCloudControlPlaneClient client)
        => _client = client;

    public async Task<IReadOnlyList<CalletecCloudTier>> GetTiersAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<CalletecCloudTier> tiers = await _client.GetTierCatalogAsync(cancellationToken).ConfigureAwait(false);
        // A null catalog from the client becomes an empty list here.
        return tiers ?? Array.Empty<CalletecCloudTier>();
    }

    /// <summary>
    /// Passes the client's result through as it is, so a null catalog stays null.
    /// </summary>
    public Task<IReadOnlyList<CalletecCloudTier>> TryGetTiersAsync(CancellationToken cancellationToken = default)
        => _client.GetTierCatalogAsync(cancellationToken);
}
