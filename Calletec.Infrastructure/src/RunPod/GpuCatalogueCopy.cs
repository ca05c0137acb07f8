namespace Calletec.Infrastructure.RunPod;

/// <summary>Fixed, owner-readable lines for the GPU catalogue.</summary>
public static class GpuCatalogueCopy
{
    /// <summary>
    /// Same text as the data-centre catalogue line, kept as a separate constant.
    /// </summary>
    public const string AccountNotConnected = "Account not connected.";
}
