using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Models;

/// <summary>
/// Fetches a model file and admits it only at its pinned length and SHA-256; checks a file in
/// place against the same pins.
/// </summary>
public interface IVerifiedDownloader
{
    Task<DownloadResult> DownloadAsync(
        ModelArtifactDescriptor artifact,
        string destinationPath,
        IProgress<JobProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>As the plain download, stopping with <see cref="DownloadState.Paused"/> when <paramref name="pause"/> is requested.</summary>
    Task<DownloadResult> DownloadAsync(
        ModelArtifactDescriptor artifact,
        string destinationPath,
        IProgress<JobProgress>? progress,
        DownloadPause? pause,
        CancellationToken cancellationToken = default)
        => DownloadAsync(artifact, destinationPath, progress, cancellationToken);

    Task<VerificationResult> VerifyAsync(
        ModelArtifactDescriptor artifact,
        string destinationPath,
        CancellationToken cancellationToken = default);
}
