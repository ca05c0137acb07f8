namespace Calletec.Infrastructure.RunPod;

/// <summary>Reads the GPU types the account can rent.</summary>
public interface IGpuCatalogueFeed
{
    /// <summary>
    /// excludedTypes defaults to null, so a plain call passes no exclusion list.
    /// </summary>
    Task<GpuCatalogueResult> ReadAsync(
        IReadOnlyList<string>? excludedTypes = null,
        CancellationToken cancellationToken = default);
}
