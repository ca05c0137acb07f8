/*
 * One read of RunPod's GPU catalogue: the per-pool reading when it could be had, or why not. A
 * RunPod refusal becomes a Failed read carrying the refusal's words and failure.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>The outcome of reading the GPU catalogue.</summary>
public sealed record GpuCatalogueResult(
    GpuCatalogueStatus Status,
    GpuCatalogueReading? Reading,
    string? Message = null,
    RunPodFailure? Failure = null)
{
    public static GpuCatalogueResult Ready(GpuCatalogueReading reading) =>
        new(GpuCatalogueStatus.Ready, reading ?? throw new ArgumentNullException(nameof(reading)));

    public static GpuCatalogueResult AccountNotConnected() =>
        new(GpuCatalogueStatus.AccountNotConnected, null, GpuCatalogueCopy.AccountNotConnected, RunPodFailure.NoKey);

    public static GpuCatalogueResult FromFailure(RunPodException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure.Failure == RunPodFailure.NoKey
            ? AccountNotConnected()
            : new(GpuCatalogueStatus.Failed, null, RunPodFault.WithoutWire(failure.Message).Trim(), failure.Failure);
    }
}
