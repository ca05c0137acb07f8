namespace Calletec.Infrastructure.RunPod;

/// <summary>How a read of the data-centre catalogue ended.</summary>
public enum DataCenterCatalogueStatus
{
    /// <summary>
    /// AccountNotConnected pairs with the DataCenterCatalogueCopy line of the same name.
    /// </summary>
    Ready,
    AccountNotConnected,
    Failed
}
