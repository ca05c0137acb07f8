/*
 * Close-up copies: the worker's prep job crops the advised frame around the face into the
 * projects root's "cropped" folder, and its analyze job reads the copy, which joins the set as a
 * photograph of its own. The copy's path is known before it is made, so a copy already in the set
 * or declined before is not made again.
 */
using System.Globalization;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transport;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Serialization;

namespace DradeDor.Wizard;

/// <summary>Crops close-up copies of photographs.</summary>
public interface ICropCopyService
{
    /// <summary>Where the close-up copy of <paramref name="image"/> will be; null without a data root or a crop.</summary>
    public string? PredictedCropPath(DraftImage image);

    /// <summary>Crops and reads the copy; null when there is nothing to crop.</summary>
    public Task<DraftImage?> CropCopyAsync(
        SubjectClass subject,
        int trainingResolution,
        DraftImage image,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken);
}

/// <summary>Crops close-up copies through the worker's prep and analyze jobs.</summary>
public sealed class JobCropCopyService : ICropCopyService
{
    /// <summary>Said for a job that ends without success and reports no error text.</summary>
    public const string CouldNotFinishReason =
        "Calletec could not finish cropping this photograph. Your photographs are unchanged, and nothing left this machine.";

    public const string CroppedFolder = "cropped";

    private readonly IJobApi _jobs;
    private readonly IDataRootStore _roots;

    public JobCropCopyService(IJobApi jobs, IDataRootStore roots)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(roots);
        _jobs = jobs;
        _roots = roots;
    }

    public string? PredictedCropPath(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (_roots.Current?.ProjectsRoot is not { Length: > 0 } projects || IdealCropCalculator.For(image.Analysis) is null)
        {
            return null;
        }

        return CropPathFor(projects, image.Path, DradeDor.Wizard.FolderBrowsing.BackendPhotographReader.PlatformFoldsCase);
    }

    /// <summary>
    /// The close-up copy's path for a source: under the projects root's cropped folder, named for
    /// the source's own name and a tag of its (folded) full path, so two folders holding the same
    /// file name get different copies.
    /// </summary>
    internal static string CropPathFor(string projectsRoot, string photograph, bool foldCase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(photograph);
        var key = foldCase ? photograph.ToUpperInvariant() : photograph;
        var tag = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..8].ToLowerInvariant();
        return Path.Combine(projectsRoot, CroppedFolder, Path.GetFileNameWithoutExtension(photograph) + "-" + tag + "-closeup.png");
    }

    public async Task<DraftImage?> CropCopyAsync(
        SubjectClass subject,
        int trainingResolution,
        DraftImage image,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (PredictedCropPath(image) is not { } target || IdealCropCalculator.For(image.Analysis) is not { } box)
        {
            return null;
        }

        string scratch = Path.Combine(Path.GetTempPath(), $"calletec-crop-{Guid.NewGuid():N}");
        Directory.CreateDirectory(scratch);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            string map = Path.Combine(scratch, "prep-map.json");
            await RunAsync(new JobRequest(PipelineJobKinds.Prep)
            {
                Parameters = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["paths"] = image.Path,
                    ["outDir"] = scratch,
                    ["out"] = map,
                    ["crop"] = string.Create(CultureInfo.InvariantCulture,
                        $"{(int)box.X},{(int)box.Y},{(int)box.Width},{(int)box.Height}"),
                },
            }, progress, cancellationToken).ConfigureAwait(false);

            var made = File.Exists(map)
                ? AppJson.DeserializeOptions<Dictionary<string, string>>(File.ReadAllText(map), AppJson.Options)
                : null;
            if (made is null || made.Count == 0 || !File.Exists(made.Values.First()))
            {
                return null;
            }
            File.Copy(made.Values.First(), target, overwrite: true);

            string analyzeOut = Path.Combine(scratch, "analyze.json");
            await RunAsync(new JobRequest(PipelineJobKinds.Analyze)
            {
                Parameters = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["paths"] = target,
                    ["out"] = analyzeOut,
                    ["subject"] = subject.ToString().ToLowerInvariant(),
                    ["trainingResolution"] = trainingResolution.ToString(CultureInfo.InvariantCulture),
                },
            }, progress, cancellationToken).ConfigureAwait(false);

            var result = AppJson.DeserializeOptions<PipelineAnalyzeResult>(
                File.ReadAllText(analyzeOut), EvaluationJson.Options);
            if (result is null || result.Analyses.Count == 0 || result.Evaluations.Count == 0)
            {
                return null;
            }

            return new DraftImage(result.Analyses[0], result.Evaluations[0]);
        }
        finally
        {
            try
            {
                Directory.Delete(scratch, recursive: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private async Task RunAsync(JobRequest request, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        JobId id = await _jobs.SubmitAsync(request, CancellationToken.None).ConfigureAwait(false);
        JobProgress? last = null;
        try
        {
            await foreach (JobProgress snapshot in _jobs.WatchProgressAsync(id, cancellationToken).ConfigureAwait(false))
            {
                last = snapshot;
                progress?.Report(snapshot);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await PhotographIntake.SettleAsync(_jobs, id).ConfigureAwait(false);
            throw;
        }

        JobSnapshot? status = await _jobs.GetStatusAsync(id, cancellationToken).ConfigureAwait(false);
        if (status is null || status.State != JobState.Succeeded || last?.Error is not null)
        {
            throw new InvalidOperationException(status?.Error ?? last?.Error ?? CouldNotFinishReason);
        }
    }
}
