namespace Calletec.Infrastructure.RunPod;

/// <summary>How a read of the GPU catalogue ended.</summary>
public enum GpuCatalogueStatus
{
    Ready,
    AccountNotConnected,
    /// <summary>
    /// Failed covers any read that neither succeeded nor lacked a connected account.
    /// </summary>
    Failed
}
