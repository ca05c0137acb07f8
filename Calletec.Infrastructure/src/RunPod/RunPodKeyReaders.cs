namespace Calletec.Infrastructure.RunPod;

/// <summary>Names of the readers that may read a stored RunPod key.</summary>
public static class RunPodKeyReaders
{
    /// <summary>
    /// Fixed reader name for the data plane; callers pass this constant rather than a literal.
    /// </summary>
    public const string DataPlane = "runpod-data-plane-key";
}
