namespace Calletec.Infrastructure.RunPod;

/// <summary>Fixed, owner-readable lines for the data-centre catalogue.</summary>
public static class DataCenterCatalogueCopy
{
    /// <summary>
    /// Same text as GpuCatalogueCopy.AccountNotConnected, but kept as a separate constant.
    /// </summary>
    public const string AccountNotConnected = "Account not connected.";
}
