/*
 * Repairs photographs whose evaluation lists automatic fixes, then re-analyses the repaired copies
 * and pairs each fresh analysis with the original path it replaces. FixAsync groups the flagged
 * images by their normalized fix set and runs one "prep" job per group into a hash-named folder
 * under the repaired root. It reads back each group's source-to-prepared map, records it in a
 * sources file beside the copies, and finally runs one "analyze" job over every prepared path.
 * ReexamineAsync runs only the analyze step over existing paths. Both submit jobs through
 * RunToCompletionAsync, and job output files pass through a per-call temporary scratch folder that
 * is deleted in a finally block.
 */
using System.Globalization;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Settings;
using DradeDor.Serialization;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Core.Common;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transport;

namespace DradeDor.Wizard;

/// <summary>
/// Creates replaced photographs in one isolated group folder and then examines each copy through
/// the same intake path as ordinary photographs.
/// </summary>
public sealed class DatasetFixService : IDatasetFixService
{
    /// <summary>
    /// Fallback message for a job that ends without success and reports no error text, and for
    /// analyze output that deserializes to null.
    /// </summary>
    public const string CouldNotFinishReason =
        "Calletec could not finish preparing your photographs. Your photographs are unchanged, and nothing left this machine.";

    private readonly IJobApi _jobs;
    private readonly IDataRootStore _roots;
    private readonly IStagedModelLocator _models;

    /// <summary>
    /// Group folders live under this folder; each holds a sources file mapping prepared file names
    /// to original paths; any fix whose name starts with SharpenFix gives its group a separate
    /// variant folder.
    /// </summary>
    public const string RepairedFolder = "repaired";
    public const string SourcesFileName = "sources.json";
    public const string SharpenFix = "sharpen";

    public DatasetFixService(IJobApi jobs, IDataRootStore roots, IStagedModelLocator models)
        : this(jobs, roots, models, BackendPhotographReader.PlatformFoldsCase)
    {
    }

    /// <summary>
    /// Lets the case-folding choice be set directly; the public constructor takes it from
    /// BackendPhotographReader.PlatformFoldsCase.
    /// </summary>
    internal DatasetFixService(IJobApi jobs, IDataRootStore roots, IStagedModelLocator models, bool foldCase)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(models);
        _jobs = jobs;
        _roots = roots;
        _models = models;
        FoldsCase = foldCase;
    }

    /// <summary>
    /// Decides both whether the prepared-to-original lookup ignores case and whether GroupOutDir
    /// upper-cases sources before hashing, so the two stay consistent.
    /// </summary>
    internal bool FoldsCase { get; }

    public string? RepairRoot
    {
        get
        {
            // Null when no data root is chosen or its ProjectsRoot is empty; FixAsync then throws
            // instead of writing copies anywhere else.
            string? data = _roots.Current?.ProjectsRoot;
            return data is { Length: > 0 } ? Path.Combine(data, RepairedFolder) : null;
        }
    }

    /// <summary>Prepare every photograph that needs replacement in one isolated group per fix combination,
    /// then examine that same group through the ordinary intake and evaluation path.</summary>
    public async Task<IReadOnlyList<FixedImage>> FixAsync(
        SubjectClass subject,
        int trainingResolution,
        IReadOnlyList<DraftImage> images,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(images);

        // Images with no auto-fixable entry are skipped; if none remain, the result is empty and
        // no folder or job is created.
        List<DraftImage> repairable = images.Where(i => i.Evaluation.AutoFixable.Count > 0).ToList();
        if (repairable.Count == 0)
        {
            return Array.Empty<FixedImage>();
        }

        string? outDir = RepairRoot;
        if (outDir is null)
        {
            throw new InvalidOperationException("Repaired photographs need a chosen data root to live under.");
        }

        // A fresh GUID per call keeps the map and analysis files of concurrent calls apart.
        string scratch = Path.Combine(
            Path.GetTempPath(),
            $"calletec-fix-{Guid.NewGuid():N}");
        string analyzeOut = Path.Combine(scratch, "analyze.json");
        Directory.CreateDirectory(scratch);
        Directory.CreateDirectory(outDir);

        try
        {
            // Group key is the fixes lower-cased, de-duplicated, sorted ordinally and
            // comma-joined, so fixes ["Sharpen","crop","sharpen"] and ["crop","sharpen"] both give
            // "crop,sharpen" and share one prep job.
            List<IGrouping<string, DraftImage>> groups = repairable
                .GroupBy(
                    i => string.Join(
                        ',',
                        i.Evaluation.AutoFixable
                            .Select(f => f.ToLowerInvariant())
                            .Distinct(StringComparer.Ordinal)
                            .Order(StringComparer.Ordinal)),
                    StringComparer.Ordinal)
                .ToList();

            // Prepared paths in the exact order they are sent to analyze; results are matched back
            // to them by index.
            var preppedInOrder = new List<string>();
            var originalByPrepped = new Dictionary<string, string>(
                FoldsCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            for (int g = 0; g < groups.Count; g++)
            {
                string mapPath = Path.Combine(scratch, $"prep-map-{g}.json");
                // A sharpen fix gives the group a variant folder, so the same sources prepared
                // without sharpening hash to a different folder.
                bool sharpen = groups[g].Key.Split(',').Any(fix =>
                    fix.StartsWith(SharpenFix, StringComparison.Ordinal));
                // The folder name depends only on the set of sources and the variant, so rerunning
                // the same group reuses its folder.
                string groupOut = GroupOutDir(
                    outDir,
                    groups[g].Select(i => i.Path),
                    FoldsCase,
                    sharpen ? SharpenFix : null);
                Directory.CreateDirectory(groupOut);

                var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["paths"] = JoinPaths(groups[g].Select(i => i.Path)),
                    ["outDir"] = groupOut,
                    ["out"] = mapPath,
                    ["fixes"] = groups[g].Key,
                };
                var request = new JobRequest("prep") { Parameters = parameters };
                await RunToCompletionAsync(request, progress, cancellationToken).ConfigureAwait(false);

                // The map is source to prepared path; a missing map file yields an empty map, so a
                // group that produced nothing adds no copies.
                Dictionary<string, string> map = ReadPrepMap(mapPath);
                foreach ((string source, string prepared) in map)
                {
                    preppedInOrder.Add(prepared);
                    originalByPrepped[prepared] = source;
                }

                // Recorded per group, so copies from groups that finished keep their sources file
                // even if a later job fails.
                RecordSources(groupOut, map);
            }

            // No copies from any group means analyze is skipped and an empty list is returned.
            if (preppedInOrder.Count == 0)
            {
                return Array.Empty<FixedImage>();
            }

            var analyzeParameters = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["paths"] = JoinPaths(preppedInOrder),
                ["out"] = analyzeOut,
                ["subject"] = subject.ToString().ToLowerInvariant(),
                ["trainingResolution"] =
                    trainingResolution.ToString(CultureInfo.InvariantCulture),
            };
            // Optional models are passed only when already staged on this machine.
            string? emotion = _models.PathIfStaged("expression-ferplus");
            if (emotion is not null)
            {
                analyzeParameters["emotionModel"] = emotion;
            }

            string? faceQuality = _models.PathIfStaged("face-quality-ediffiqa");
            if (faceQuality is not null)
            {
                analyzeParameters["faceQualityModel"] = faceQuality;
            }

            var analyzeRequest = new JobRequest("analyze")
            {
                Parameters = analyzeParameters,
            };
            await RunToCompletionAsync(analyzeRequest, progress, cancellationToken)
                .ConfigureAwait(false);

            PipelineAnalyzeResult result = ReadAnalyzeResult(analyzeOut);
            var fixedImages = new List<FixedImage>(result.Analyses.Count);
            // Analyses and evaluations are paired by index; surplus entries in the longer list are
            // dropped.
            int count = Math.Min(result.Analyses.Count, result.Evaluations.Count);
            for (int i = 0; i < count; i++)
            {
                // If analyze returns more entries than paths sent, or a prepared path is not in
                // the lookup, the analysed path itself stands in as the original.
                string prepared = i < preppedInOrder.Count
                    ? preppedInOrder[i]
                    : result.Analyses[i].Path;
                if (!originalByPrepped.TryGetValue(prepared, out string? original))
                {
                    original = result.Analyses[i].Path;
                }

                fixedImages.Add(new FixedImage(original, result.Analyses[i], result.Evaluations[i]));
            }

            return fixedImages;
        }
        finally
        {
            // Runs on success, failure and cancellation; only scratch is removed, the repaired
            // group folders stay under the data root.
            TryDeleteDirectory(scratch);
        }
    }

    public async Task<IReadOnlyList<FixedImage>> ReexamineAsync(
        SubjectClass subject,
        int trainingResolution,
        IReadOnlyList<DraftImage> images,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(images);
        // Blank paths are dropped before the job, so result indices refer to this filtered list,
        // not to images.
        List<string> paths = images
            .Select(i => i.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        if (paths.Count == 0)
        {
            return Array.Empty<FixedImage>();
        }

        string scratch = Path.Combine(
            Path.GetTempPath(),
            $"calletec-reexamine-{Guid.NewGuid():N}");
        string analyzeOut = Path.Combine(scratch, "analyze.json");
        Directory.CreateDirectory(scratch);

        try
        {
            var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["paths"] = JoinPaths(paths),
                ["out"] = analyzeOut,
                ["subject"] = subject.ToString().ToLowerInvariant(),
                ["trainingResolution"] =
                    trainingResolution.ToString(CultureInfo.InvariantCulture),
            };
            string? emotion = _models.PathIfStaged("expression-ferplus");
            if (emotion is not null)
            {
                parameters["emotionModel"] = emotion;
            }

            string? faceQuality = _models.PathIfStaged("face-quality-ediffiqa");
            if (faceQuality is not null)
            {
                parameters["faceQualityModel"] = faceQuality;
            }

            var request = new JobRequest("analyze") { Parameters = parameters };
            await RunToCompletionAsync(request, progress, cancellationToken).ConfigureAwait(false);

            PipelineAnalyzeResult result = ReadAnalyzeResult(analyzeOut);
            var fixedImages = new List<FixedImage>(result.Analyses.Count);
            int count = Math.Min(result.Analyses.Count, result.Evaluations.Count);
            for (int i = 0; i < count; i++)
            {
                // No copies are made here, so the original is simply the input path at the same
                // position.
                string original = i < paths.Count ? paths[i] : result.Analyses[i].Path;
                fixedImages.Add(new FixedImage(original, result.Analyses[i], result.Evaluations[i]));
            }

            return fixedImages;
        }
        finally
        {
            TryDeleteDirectory(scratch);
        }
    }

    /// <summary>True only when <paramref name="prepared"/> lives in the sharpen folder made for
    /// <paramref name="source"/> alone.</summary>
    internal static bool IsSharpenedCopy(
        string? repairedRoot, string source, string prepared, bool foldCase)
    {
        // False when there is no repaired root, no prepared path, or no directory part to compare.
        if (repairedRoot is null || prepared is not { } preparedPath
            || Path.GetDirectoryName(preparedPath) is not { } folder)
        {
            return false;
        }

        // Recomputes the folder FixAsync would use for a group holding only this source with the
        // sharpen variant; a copy made in a multi-source sharpen group hashes differently and
        // yields false.
        string perSource = GroupOutDir(repairedRoot, new[] { source }, foldCase, SharpenFix);
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(perSource)),
            foldCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// The deterministic folder for one combination of sources and fixes.
    /// </summary>
    internal static string GroupOutDir(
        string repairedRoot,
        IEnumerable<string> sources,
        bool foldCase,
        string? variant = null)
    {
        // Upper-casing when folding case makes "A.jpg" and "a.jpg" hash alike; de-duplicating and
        // sorting make the input order irrelevant.
        string material = string.Join(
            '\n',
            sources.Select(s => foldCase ? s.ToUpperInvariant() : s)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal));
        if (variant is not null)
        {
            // Adds the variant on its own line after "#", so material for one source sharpened
            // reads "<source>\n#sharpen".
            material += "\n#" + variant;
        }

        // The folder name is the first 8 hex characters of the SHA-256 of the UTF-8 material,
        // lower-cased, which covers the hash's first 4 bytes.
        string key = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)))
            [..8].ToLowerInvariant();
        return Path.Combine(repairedRoot, key);
    }

    /// <summary>Runs and yields until our job settles, cancelling it if we stop early.</summary>
    private async Task RunToCompletionAsync(
        JobRequest request,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Checked before submitting so an already cancelled call never starts a job.
        cancellationToken.ThrowIfCancellationRequested();
        // Submission ignores the token so a job id is always obtained; cancellation only
        // interrupts the watch that follows.
        JobId id = await _jobs.SubmitAsync(request, CancellationToken.None).ConfigureAwait(false);
        JobProgress? last = null;
        try
        {
            // Each snapshot is forwarded to the caller, and the last one is kept for its Error.
            await foreach (JobProgress snapshot in _jobs.WatchProgressAsync(id, cancellationToken)
                .ConfigureAwait(false))
            {
                last = snapshot;
                progress?.Report(snapshot);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // On the caller's cancellation, the submitted job goes through
            // PhotographIntake.SettleAsync before the cancellation is rethrown.
            await PhotographIntake.SettleAsync(_jobs, id).ConfigureAwait(false);
            throw;
        }

        // The progress stream may end without throwing after cancellation, so it is checked again.
        cancellationToken.ThrowIfCancellationRequested();

        JobSnapshot? status = await _jobs.GetStatusAsync(id, cancellationToken).ConfigureAwait(false);
        // Fails on a missing status, any state but Succeeded, or an error in the last snapshot;
        // the message prefers the status error, then the snapshot error, then the fallback.
        if (status is null || status.State != JobState.Succeeded || last?.Error is not null)
        {
            throw new InvalidOperationException(
                status?.Error ?? last?.Error ?? CouldNotFinishReason);
        }
    }

    /// <summary>
    /// Unwraps a DatasetPreparationException to its inner exception; a disk-full IOException maps
    /// to driveFull, an InvalidOperationException with text passes its message through (as raised
    /// by RunToCompletionAsync), anything else maps to couldNotFinish.
    /// </summary>
    internal static string OwnerReasonFor(Exception failure, string couldNotFinish, string driveFull)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var core = failure is DatasetPreparationException ? failure.InnerException ?? failure : failure;
        return core switch
        {
            System.IO.IOException io when FileDraftStore.IsDiskFull(io) => driveFull,
            InvalidOperationException bounded when !string.IsNullOrEmpty(bounded.Message) =>
                bounded.Message,
            _ => couldNotFinish,
        };
    }

    private static string JoinPaths(IEnumerable<string> paths) => string.Join('\n', paths);

    /// <summary>
    /// Returns null for a missing, unreadable or malformed file or null content; the result is
    /// re-keyed case-insensitively whatever FoldsCase says.
    /// </summary>
    internal static Dictionary<string, string>? ReadSources(string groupFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupFolder);
        try
        {
            string file = Path.Combine(groupFolder, SourcesFileName);
            Dictionary<string, string>? loaded = AppJson.Deserialize(
                File.ReadAllText(file), AppJsonContext.Default.DictionaryStringString);
            return loaded is null
                ? null
                : new Dictionary<string, string>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// An empty map deletes the file; false comes only from a failed delete or a failed atomic
    /// replace.
    /// </summary>
    internal static bool WriteSources(string groupFolder, IReadOnlyDictionary<string, string> sources)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupFolder);
        ArgumentNullException.ThrowIfNull(sources);
        string file = Path.Combine(groupFolder, SourcesFileName);
        if (sources.Count == 0)
        {
            try { File.Delete(file); return true; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Entries are inserted in case-insensitive key order, and keys differing only in case
        // collapse to the last one.
        var ordered = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string prepared, string source) in sources.OrderBy(
            static entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            ordered[prepared] = source;
        }

        return AtomicTextFile.TryReplace(
            file,
            AppJson.Serialize(ordered, AppJsonContext.Default.DictionaryStringString));
    }

    /// <summary>
    /// Merges into any existing sources file, so copies from earlier runs into the same folder keep
    /// their entries.
    /// </summary>
    private static void RecordSources(string groupOut, IReadOnlyDictionary<string, string> made)
    {
        Dictionary<string, string> sources = ReadSources(groupOut) ?? new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach ((string source, string prepared) in made)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(prepared))
            {
                continue;
            }

            string? folder = Path.GetDirectoryName(prepared);
            // Skips copies that OwnedPath.Same does not place directly in this group folder, so
            // the file only describes its own folder.
            if (folder is not { Length: > 0 } || !OwnedPath.Same(folder, groupOut))
            {
                continue;
            }

            // Keyed by file name alone, so a later copy with the same name replaces the earlier
            // original.
            sources[Path.GetFileName(prepared)] = source;
        }

        // Nothing is written when no entry survives, and a failed write is ignored here.
        if (sources.Count > 0)
        {
            WriteSources(groupOut, sources);
        }
    }

    private static Dictionary<string, string> ReadPrepMap(string mapPath)
    {
        // A job that wrote no map counts as producing no copies, not as a failure.
        if (!File.Exists(mapPath))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        string json = File.ReadAllText(mapPath);
        return AppJson.DeserializeOptions<Dictionary<string, string>>(json, AppJson.Options)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// A missing output file throws from the read; a null result becomes an
    /// InvalidOperationException with the fallback message.
    /// </summary>
    private static PipelineAnalyzeResult ReadAnalyzeResult(string path)
    {
        string json = File.ReadAllText(path);
        return AppJson.DeserializeOptions<PipelineAnalyzeResult>(
                   json,
                   Calletec.Core.Evaluation.EvaluationJson.Options)
               ?? throw new InvalidOperationException(CouldNotFinishReason);
    }

    /// <summary>
    /// Swallows IO and access errors so cleanup in a finally block never replaces the exception
    /// already in flight.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
