/*
 * Turns each curated scene style into a downloadable artefact and stages it under one models root.
 * The artefact pairs the curated entry with a licence kept only here. StageAsync builds the
 * artefact and downloads the compressed file to its staged path. Once that download has completed
 * or was already present, it writes a receipt. It then holds a per-destination gate while the
 * merge runs on the thread pool. A download that did not finish comes back as a result with no
 * conversion, not as an exception. The static path helpers let other code find both files without
 * staging anything.
 */
using System.IO;
using Calletec.Core.Rendering.Adapters;
using System.Text.Json;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Models;

/// <summary>
/// Stages the curated scene styles, compressed on Hugging Face and merged on this computer.
/// </summary>
public sealed class SceneAdapterStore : ISceneAdapterStore
{
    /// <summary>The file-name prefix every scene adapter is staged under, so they cannot collide.</summary>
    public const string ArtifactPrefix = "scene-adapter-";

    private const string HuggingFaceBase = "https://huggingface.co/";

    // The second half of a scene adapter: the licence its bytes are distributed under, keyed by the
    // curated style's id.
    private static readonly Dictionary<string, string> Licences = new(StringComparer.Ordinal)
    {
        ["rainywindow"] = "LicenseRef-krea-2-community-license",
        ["sunsetblur"] = "LicenseRef-krea-2-community-license",
        ["softwatercolor"] = "LicenseRef-krea-2-community-license",
    };

    private readonly IVerifiedDownloader _downloader;
    /// <summary>
    /// Only read when stamping the receipt, so a test clock changes StagedUtc and nothing else.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <inheritdoc cref="SceneAdapterStore" />
    /// <param name="clock">Used only to stamp the staging receipt; <see langword="null"/> keeps wall-clock time.</param>
    public SceneAdapterStore(IVerifiedDownloader downloader, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(downloader);

        _downloader = downloader;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Every scene adapter expressed as a downloadable artefact.</summary>
    public static IReadOnlyList<ModelArtifactDescriptor> Artifacts
    {
        get
        {
            // Rebuilt on every read, and throws NotSupportedException if any curated adapter lacks
            // a licence entry.
            return [.. CuratedSceneAdapters.All.Select(Artifact)];
        }
    }

    /// <summary>Expresses one scene adapter as the downloadable artefact it stages.</summary>
    /// <exception cref="NotSupportedException">
    /// <paramref name="adapter"/> has no recorded licence.
    /// </exception>
    public static ModelArtifactDescriptor Artifact(SceneAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // The lookup is ordinal and case-sensitive, so an id of "RainyWindow" would not find the
        // "rainywindow" entry and would throw.
        if (!Licences.TryGetValue(adapter.Id, out var licence))
        {
            throw new NotSupportedException(
                $"No model-store staging facts are recorded for scene adapter '{adapter.Id}'. " +
                $"A curated entry is only half of a scene adapter; the other half is the licence its bytes are distributed under, which belongs in the scene adapter store.");
        }

        // The id gains the prefix, so "rainywindow" becomes "scene-adapter-rainywindow". The
        // expected length and digest come from the curated entry, and the receipt later records
        // exactly these values.
        return new ModelArtifactDescriptor
        {
            Id = ArtifactPrefix + adapter.Id,
            FileName = adapter.FileName,
            Description = $"The scene style {adapter.Name}, converted on this computer before a render uses it.",
            Component = "inference",
            Required = false,
            Url = new Uri($"{HuggingFaceBase}{adapter.Repository}/resolve/{adapter.Revision}/{adapter.FileName}"),
            ExpectedLength = adapter.ByteLength,
            ExpectedSha256 = adapter.Sha256,
            Licence = licence,
        };
    }

    /// <summary>The verified compressed file for this style.</summary>
    public static string PublishedPath(string modelsRoot, SceneAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // Goes through Artifact, so an adapter with no licence throws here too, even though only a
        // path is asked for.
        return ModelHydrator.StagedPath(modelsRoot, Artifact(adapter));
    }

    /// <summary>The merged file a render reads for this style.</summary>
    public static string ConvertedPath(string modelsRoot, SceneAdapter adapter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentNullException.ThrowIfNull(adapter);

        // The merged file uses the adapter's converted name rather than the compressed FileName,
        // so both files sit side by side in modelsRoot.
        return Path.Combine(modelsRoot, adapter.ConvertedFileName);
    }

    /// <summary>Downloads the style's file and converts it on this computer.</summary>
    /// <remarks>
    /// A download that did not finish is not an error: it returns a <see cref="SceneAdapterStaging"/> with
    /// <see cref="SceneAdapterStaging.Conversion"/> null and <see cref="SceneAdapterStaging.Download"/> saying how it ended.
    /// </remarks>
    /// <param name="adapter">Which style to stage.</param>
    /// <param name="modelsRoot">Where both files live.</param>
    /// <param name="progress">Forwarded to the download.</param>
    /// <param name="pause">The host's own means of pausing the download, separate from the call's token.</param>
    /// <param name="cancellationToken">Cancels the download, the wait for the destination and the conversion.</param>
    public async Task<SceneAdapterStaging> StageAsync(
        SceneAdapter    adapter,
        string          modelsRoot,
        IProgress<JobProgress>? progress = null,
        DownloadPause?  pause            = null,
        CancellationToken  cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);

        // Throws for an unlicensed adapter before any bytes are fetched.
        var artifact = Artifact(adapter);
        var published = ModelHydrator.StagedPath(modelsRoot, artifact);

        var download = await _downloader.DownloadAsync(artifact, published, progress, pause, cancellationToken).ConfigureAwait(false);
        // AlreadyPresent is treated like Completed, so a style already downloaded is still given a
        // receipt and merged again.
        if (download.State is not (DownloadState.Downloaded or DownloadState.AlreadyPresent))
        {
            return new SceneAdapterStaging(adapter.Id, download, Conversion: null);
        }

        // Records which bytes this download proved, before the merge runs.
        StagedModelReceipt.WriteForLanded(modelsRoot, artifact, _clock.GetUtcNow());

        // The merge is long-running CPU work, so it must not run on the calling thread; the
        // destination is held for the whole conversion so no other writer touches it meanwhile.
        var converted = ConvertedPath(modelsRoot, adapter);
        // The gate is keyed by the merged path, so two stagings of the same style wait for each
        // other while different styles run in parallel. The token also cancels this wait.
        using (await DestinationWriteGate.AcquireAsync(converted, cancellationToken).ConfigureAwait(false))
        {
            // The token passed to Task.Run stops the work from starting if it is already
            // cancelled. The one passed to ConvertFile is there to cancel a merge already running.
            var conversion = await Task.Run(
                () => SceneAdapterConversion.ConvertFile(
                    published,
                    converted,
                    adapter.Sha256,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
            // Returning inside the using block builds the result before the gate is released on
            // dispose.
            return new SceneAdapterStaging(adapter.Id, download, conversion);
        }
    }
}
