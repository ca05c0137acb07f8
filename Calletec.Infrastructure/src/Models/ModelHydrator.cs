/*
 * Puts a registry's pinned model files on disk under a models root and writes a receipt for each
 * file that is in place. HydrateAsync walks the registry's artifacts in order, and HydrateOneAsync
 * picks one artifact by id. Both pass through HydrateOneCoreAsync, which hands the descriptor and
 * its StagedPath to the downloader and then stamps a receipt with the injected clock. StagedPath
 * is static and touches no disk, so callers can work out where a file will land without hydrating
 * anything.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Models;

/// <summary>
/// Stages the pinned model artifacts of one registry into a models folder. Each artifact is downloaded and verified,
/// and an artifact that ends up in place gets a receipt beside it.
/// </summary>
public sealed class ModelHydrator
{
    /// <summary>Stable id the analyzer's face facet looks up through <see cref="IModelRegistry.TryGet"/>.</summary>
    public const string FaceDetectorArtifactId = "face-detector-yunet";

    /// <summary>Stable id the analyzer's face similarity facet looks up.</summary>
    public const string FaceEmbedderArtifactId = "face-embedder-sface";

    /// <summary>Stable id the analyzer's age facet looks up.</summary>
    public const string AgeEstimatorArtifactId = "age-estimator-mivolo-v2";

    /// <summary>Stable id the analyzer's overlay-text facet looks up in the model registry.</summary>
    public const string TextDetectorArtifactId = "text-detector-ppocrv3";

    /// <summary>Stable id the person-mask output filter looks up in the model registry.</summary>
    public const string PersonSegmenterArtifactId = "person-segmenter-mediapipe";

    /// <summary>Stable id the overlay-text removal inpainter looks up in the model registry.</summary>
    public const string InpainterArtifactId = "inpainter-migan";

    private readonly IModelRegistry _registry;
    private readonly IVerifiedDownloader _downloader;
    /// <summary>
    /// Read only to timestamp receipts. TimeProvider.System is used when the constructor gets no
    /// clock.
    /// </summary>
    private readonly TimeProvider _clock;

    public ModelHydrator(IModelRegistry registry, IVerifiedDownloader downloader, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(downloader);
        _registry = registry;
        _downloader = downloader;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// The path one artifact stages to under the models root.
    /// </summary>
    public static string StagedPath(string modelsRoot, ModelArtifactDescriptor artifact)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifact.FileName);
        // FileName may carry slash-separated folders, as the tokenizer entries do, so the result
        // can sit several levels below modelsRoot. This method neither creates those folders nor
        // checks that the file exists.
        return Path.Combine(modelsRoot, artifact.FileName);
    }

    /// <summary>
    /// Where the face detector stages under the models root, or null when the registry has no face detector.
    /// </summary>
    public string? StagedFaceModelPath(string modelsRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        // Gives only a path and does not look at the disk. A registry without the face detector id
        // yields null here, while HydrateOneAsync throws for an unknown id.
        if (!_registry.TryGet(FaceDetectorArtifactId, out var artifact))
        {
            return null;
        }

        return StagedPath(modelsRoot, artifact);
    }

    /// <summary>
    /// Stages every artifact in the registry into <paramref name="modelsRoot"/>, one after another, and returns one
    /// result per artifact.
    /// </summary>
    public async Task<IReadOnlyList<DownloadResult>> HydrateAsync(string modelsRoot, IProgress<JobProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        // Exactly one result is added per artifact, in registry order, so result i belongs to
        // Artifacts[i].
        var results = new List<DownloadResult>(_registry.Artifacts.Count);
        foreach (var artifact in _registry.Artifacts)
        {
            // Artifacts are awaited one at a time, never in parallel. Any exception, cancellation
            // included, ends the loop, and the results gathered so far are not returned.
            results.Add(await HydrateOneCoreAsync(modelsRoot, artifact, progress, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// Hydrates one artifact by id.
    /// </summary>
    public async Task<DownloadResult> HydrateOneAsync(string modelsRoot, string artifactId, IProgress<JobProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);

        if (!_registry.TryGet(artifactId, out var artifact))
        {
            throw new ArgumentException($"no artifact with id '{artifactId}' in the registry.", nameof(artifactId));
        }

        return await HydrateOneCoreAsync(modelsRoot, artifact, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<DownloadResult> HydrateOneCoreAsync(string modelsRoot, ModelArtifactDescriptor artifact, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        var destination = StagedPath(modelsRoot, artifact);
        var result = await _downloader.DownloadAsync(artifact, destination, progress, cancellationToken).ConfigureAwait(false);

        // The downloader can report a verify-only artifact as Skipped even though its file is
        // absent. When it has a URL, such an artifact is fetched after all. The with expression
        // makes a copy with VerifyOnly cleared, so the registry's descriptor stays verify-only,
        // and the second result replaces the first.
        if (artifact.VerifyOnly && result.State == DownloadState.Skipped && artifact.Url is not null && !File.Exists(destination))
        {
            result = await _downloader.DownloadAsync(artifact with { VerifyOnly = false }, destination, progress, cancellationToken).ConfigureAwait(false);
        }

        // Only an artifact that was downloaded or already in place gets a receipt.
        if (result.State is DownloadState.Downloaded or DownloadState.Skipped)
        {
            // This call gets the registry's own descriptor, not the retry copy, together with the
            // clock's current UTC time.
            StagedModelReceipt.WriteForLanded(modelsRoot, artifact, _clock.GetUtcNow());
        }

        return result;
    }
}
