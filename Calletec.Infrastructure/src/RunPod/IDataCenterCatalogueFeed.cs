namespace Calletec.Infrastructure.RunPod;

/// <summary>Reads the data centres the account can place work in.</summary>
public interface IDataCenterCatalogueFeed
{
    /// <summary>
    /// Takes no filter, so every data centre the account can use comes back in one call.
    /// </summary>
    Task<DataCenterCatalogueResult> ReadAsync(CancellationToken cancellationToken = default);
}
