/*
 * Works out how many bytes of the voice feature's model files are still missing, and downloads
 * them in two stages: first each transcriber artifact, through the verified downloader, then the
 * active model recipe, through a recipe installer. The model choice service and the models
 * directory are read through delegates on every call, so a folder or service that appears later is
 * picked up. DownloadAsync subtracts StillToDownload from TotalBytes to start a WholeProgress,
 * which folds every file's byte counts into one percent. A failed file stops the run before the
 * recipe is installed.
 */
using Calletec.Core.ModelChoice;
using Calletec.Core.Pipelines;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.ModelChoice;

namespace DradeDor.Sections.Settings;

/// <summary>
/// Voice's files as the page sees them, drawn from the same source Downloads would draw
/// them: Calletec's own catalogue and the machine folder, never another program's. Pictures
/// is handled on its own terms by <see cref="PicturesFeatureFiles"/>.
/// </summary>
public sealed class VoiceFeatureFiles : IFeatureFiles
{
    /// <summary>
    /// Null means there is no model choice service yet; the shipped voice recipe then stands in,
    /// and its whole download is counted as owed.
    /// </summary>
    private readonly Func<IModelChoiceService?> _service;
    private readonly IVerifiedDownloader _downloader;
    private readonly Func<string> _modelsDirectory;
    private readonly TimeProvider _clock;

    public VoiceFeatureFiles(Func<IModelChoiceService?> service, IVerifiedDownloader downloader,
        Func<string> modelsDirectory, TimeProvider? clock = null)
    {
        _service = service;
        _downloader = downloader;
        _modelsDirectory = modelsDirectory;
        _clock = clock ?? TimeProvider.System;
    }

    public string Feature => "voice";
    public string? ModelFeature => "voice";

    /// <summary>
    /// An artifact with no expected length adds nothing to the total.
    /// </summary>
    public long TotalBytes => Transcriber.Sum(a => a.ExpectedLength) + Recipe.DownloadBytes;
    public string Folder => _modelsDirectory();

    /// <summary>
    /// Falls back to the shipped recipe when there is no service or no active voice choice.
    /// </summary>
    private ModelRecipe Recipe => _service()?.GetChoice("voice").Active
        ?? ShippedModelChoice.Voice;

    /// <summary>
    /// The transcriber's own files, from the catalogue Downloads uses. Filtered by the
    /// pipeline's component names rather than a file prefix, so a model file that merely
    /// begins with the same letters cannot ride along.
    /// </summary>
    public static IReadOnlyList<ModelArtifactDescriptor> Transcriber { get; } =
        [.. VoiceModelArtifacts.All
            .Where(a => PipelineDescriptors.Voice.ModelComponents
                .Contains(a.Component, StringComparer.Ordinal))];

    public long StillToDownload()
    {
        var root = _modelsDirectory();
        // A file owes nothing only when it exists at exactly its expected length: a 300-byte
        // partial of a 1000-byte file still owes all 1000.
        long owed =
            Transcriber.Sum(a => StillToCome(Path.Combine(root, a.FileName), a.ExpectedLength));
        var recipe = Recipe;
        var service = _service();
        // With a service, the recipe is measured against the folder model choice would read it
        // from.
        long improvement = service is null
            ? recipe.DownloadBytes
            : ModelImprovements.StillToDownload(recipe, service.FolderOf(recipe));
        return owed + improvement;
    }

    /// <exception cref="InvalidOperationException">
    /// The installation has no data folder to keep Voice's files in yet.
    /// </exception>
    public async Task DownloadAsync(IProgress<double> percent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(percent);
        var models = _service() ?? throw new InvalidOperationException(
            "This install has no data folder to keep Voice's files in yet.");
        string root = _modelsDirectory();
        var recipe = Recipe;

        // Never more than it owes. A file already in hand turns into a byte count past the
        // end, which the whole-bar clamp can only hide.
        long total = TotalBytes, alreadyWhole = total - StillToDownload();
        // For example, a total of 1000 with 400 already present starts the bar at 40%.
        var progress = new WholeProgress(total, alreadyWhole, percent);

        foreach (var artifact in Transcriber)
        {
            var result = await _downloader.DownloadAsync(
                    artifact, Path.Combine(root, artifact.FileName), progress, cancellationToken)
                .ConfigureAwait(false);
            // Only a fresh download or an already-present file counts. Any other state throws,
            // naming the artifact and its state, and TrimEnd drops the trailing space when there
            // is no message.
            if (result.State is not (DownloadState.Downloaded or DownloadState.AlreadyPresent))
            {
                throw new RecipeInstallException(
                    $"'{artifact.Id}' was not downloaded: {result.State} {result.Message}".TrimEnd());
            }

            // A receipt is written for every file that landed, including ones already present,
            // stamped with the injected clock.
            StagedModelReceipt.WriteForLanded(root, artifact, _clock.GetUtcNow());
        }

        // The same folder model choice reads from, checked before anything is installed
        // into it.
        string target = Path.GetFullPath(models.FolderOf(recipe));
        // The recipes folder the installer is built over is taken as two directory levels above
        // the recipe's model folder.
        string recipesDir = Path.GetDirectoryName(Path.GetDirectoryName(target))
            ?? throw new InvalidOperationException(
            "Voice's model folder has no recipes folder above it.");
        var installer = new ModelRecipeInstaller(_downloader, recipesDir);
        // The paths are compared after full-path normalisation and ignoring case. A mismatch stops
        // the run before the installer writes anything.
        if (!string.Equals(
                Path.GetFullPath(installer.FolderOf(recipe)), target, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Voice's model folder is not where model choice reads it from.");
        }

        // The same WholeProgress carries on past the transcriber bytes, so the bar continues
        // rather than restarting.
        await installer.InstallAsync(recipe, progress, cancellationToken).ConfigureAwait(false);
        percent.Report(100d);
    }

    /// <summary>What a file owes is its length, unless it is already there at that length.</summary>
    private static long StillToCome(string path, long length)
    {
        // A path the file system refuses is counted as owing its full length, rather than failing
        // the whole count.
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length == length ? 0L : length;
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return length;
        }
    }

    /// <summary>
    /// Turns the per-file byte counts of several downloads into one percent for the whole,
    /// which never goes backwards.
    /// </summary>
    private sealed class WholeProgress : IProgress<JobProgress>
    {
        private readonly long _total;
        private readonly IProgress<double> _report;
        private long _done;
        private long _lastTransferred;
        private long _lastTotal;
        private double _shown;

        public WholeProgress(long total, long alreadyWhole, IProgress<double> report)
        {
            _total = total;
            _report = report;
            _done = alreadyWhole;
            // With a zero total the bar stays at 0 for good.
            _shown = _total > 0L ? Math.Clamp(100d * alreadyWhole / _total, 0d, 100d) : 0d;
        }

        public void Report(JobProgress value)
        {
            // A count that starts over is the next file: the previous one is whole.
            if (value.BytesTransferred < _lastTransferred)
            {
                // For example, 800 of 800 followed by 50 of 500: since 50 < 800, the finished 800
                // joins _done, and the next percent is computed from _done + 50.
                _done += _lastTotal;
            }

            _lastTransferred = value.BytesTransferred;
            _lastTotal = value.BytesTotal;
            double now = _total > 0L
                ? Math.Clamp(100d * (_done + value.BytesTransferred) / _total, 0d, 100d)
                : 0d;
            _shown = Math.Max(_shown, now);
            _report.Report(_shown);
        }
    }
}
