/*
 * Defines the calls to the cloud control plane and the entry type for inline artifact uploads. A
 * job begins with StartAsync, and the Id of the returned job then addresses the status, upload,
 * inputs-ready, complete and cancel calls. DownloadResultAsync takes a result handle, a
 * destination folder and the job id. The catalog, allowance, checkout and shared-cache calls stand
 * apart from any job. QuoteAsync defaults to a null quote, so an implementation must override it
 * to price a start.
 */
using System.Text.Json;
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>Secure cloud control plane; never the user's Hostinger token.</summary>
public interface ICalletecSecureCloudControlPlaneClient
{
    /// <summary>
    /// Whether the control-plane endpoint is configured.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Every job call returns the same DTO type, so callers read state, credits and handles from
    /// one shape.
    /// </summary>
    Task<CalletecSecureCloudJob> StartAsync(CalletecSecureCloudStartRequest request, CancellationToken cancellationToken = default);
    Task<CalletecSecureCloudJob> GetStatusAsync(string jobId, CancellationToken cancellationToken = default);
    Task<CalletecSecureCloudJob> CompleteAsync(string jobId, CancellationToken cancellationToken = default);
    Task<CalletecSecureCloudJob> CancelAsync(string jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result is handled by the tier catalog wrappers: GetTiersAsync turns it into an empty
    /// list, while TryGetTiersAsync passes it on.
    /// </summary>
    Task<IReadOnlyList<CalletecCloudTier>> GetTierCatalogAsync(
        CancellationToken cancellationToken = default);
    /// <summary>
    /// A null result is replaced with a default record for the island by the capability catalog
    /// wrapper.
    /// </summary>
    Task<CalletecCloudIslandCapabilities> GetIslandCatalogAsync(
        string islandId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The allowance wrapper returns this snapshot as it is.
    /// </summary>
    Task<CalletecCloudAllowanceSnapshot> GetAllowanceAsync(
        CancellationToken cancellationToken = default);
    Task<Uri> StartCreditCheckoutAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nearest cache of the shared base-model bundle, if any.
    /// </summary>
    Task<CalletecCloudSharedModelCacheResolution?> GetSharedModelCacheResolutionAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Uploads bundled inputs; returns per-file disclosure lines.</summary>
    Task<IReadOnlyList<string>> UploadArtifactsAsync(
        string jobId, IReadOnlyList<SecureCloudArtifactUploadEntry> files, CancellationToken cancellationToken = default);

    Task PutPresignedAsync(Uri url, Stream content, CancellationToken cancellationToken = default);
    Task<CalletecSecureCloudJob> InputsReadyAsync(string jobId, CancellationToken cancellationToken = default);
    Task<string> DownloadResultAsync(string resultHandle, string destinationDirectory, string jobId, CancellationToken cancellationToken = default);

    /// <summary>Projected credits for a would-be start, without starting one;
    /// null when unavailable.</summary>
    Task<decimal?> QuoteAsync(CalletecSecureCloudStartRequest request,
        CancellationToken cancellationToken = default)
        => Task.FromResult<decimal?>(null);
}

/// <summary>One inline bundled artifact for cloud train upload.</summary>
public sealed class SecureCloudArtifactUploadEntry
{
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public required long Length { get; init; }
    /// <summary>
    /// Null when no bytes travel inline; Path, Sha256 and Length still describe the file.
    /// </summary>
    public ReadOnlyMemory<byte>? Content { get; init; }
}
