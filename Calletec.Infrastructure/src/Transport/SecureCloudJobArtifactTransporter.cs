/*
 * Joins entry building and sending. UploadForJobAsync builds the allow-listed entries from disk
 * for one cloud job and passes them to UploadAsync, which hands them to the injected control-plane
 * client and returns that client's result. The client is the only shared state and must be
 * supplied at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Uploads per-job customer-data artifacts through the Secure Cloud control plane — never
/// the whole user-data root.
/// </summary>
public sealed class SecureCloudJobArtifactTransporter
{
    private readonly ICalletecSecureCloudControlPlaneClient _controlPlane;

    public SecureCloudJobArtifactTransporter(ICalletecSecureCloudControlPlaneClient controlPlane)
    {
        ArgumentNullException.ThrowIfNull(controlPlane);
        _controlPlane = controlPlane;
    }

    /// <summary>The one transit channel for customer-data artifacts.</summary>
    public static string TransitChannel => SecureCloudJobArtifactPlan.TransitChannel;

    /// <summary>Builds allow-listed uploads from disk, then sends them.</summary>
    public async Task<IReadOnlyList<string>> UploadForJobAsync(
        string cloudJobId,
        JobRequest request,
        CancellationToken cancellationToken = default)
    {
        // The job id is checked before any file is read, so a blank id fails without building
        // entries.
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudJobId);
        ArgumentNullException.ThrowIfNull(request);
        var entries = await SecureCloudJobArtifactEntryBuilder
            .BuildEntriesAsync(request, cancellationToken)
            .ConfigureAwait(false);
        return await UploadAsync(cloudJobId, entries, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Uploads already-built entries.</summary>
    public Task<IReadOnlyList<string>> UploadAsync(
        string cloudJobId,
        IReadOnlyList<SecureCloudArtifactUploadEntry> entries,
        CancellationToken cancellationToken = default)
    {
        // Entries passed in here are sent as given; this method runs no allow-list or
        // user-data-root check of its own.
        ArgumentException.ThrowIfNullOrWhiteSpace(cloudJobId);
        ArgumentNullException.ThrowIfNull(entries);
        return _controlPlane.UploadArtifactsAsync(cloudJobId, entries, cancellationToken);
    }
}
