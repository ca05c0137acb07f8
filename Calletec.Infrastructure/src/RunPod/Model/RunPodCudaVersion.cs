namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>One CUDA version reported for a GPU type, and whether cards with it are free.</summary>
/// <param name="Version">The CUDA version, e.g. <c>"12.4"</c>; null when not reported.</param>
/// <param name="Available">Whether cards running this version are available.</param>
public sealed record RunPodCudaVersion(
    string? Version,
    bool Available);
