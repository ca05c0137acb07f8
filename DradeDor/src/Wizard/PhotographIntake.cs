/*
 * Brings photographs in: every file, pasted picture, fetched or promised file and video frame is
 * first copied under the intake root (the projects root's "intake" folder), named by its stem and
 * a tag of its content so the same bytes land once, and the copies are then examined by the
 * worker's analyze job, which gives each its reading and verdict. Videos go through the worker's
 * frames job first. A stop ends the read with what was examined so far; an unreadable file is
 * named, never fatal.
 */
using System.Globalization;
using System.Security.Cryptography;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transport;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Serialization;

namespace DradeDor.Wizard;

/// <summary>How an intake ended.</summary>
public enum IntakeEnd
{
    /// <summary>Every file offered was tried.</summary>
    Completed,
    /// <summary>The person stopped it.</summary>
    Stopped,
    /// <summary>The reader stopped answering.</summary>
    TimedOut,
}

/// <summary>What an intake brought in: the examined photographs, the files that could not be read, how it ended and why it failed.</summary>
public sealed record PhotographIntakeOutcome(
    IReadOnlyList<DraftImage> Photographs,
    IReadOnlyList<string> Faulted,
    IntakeEnd End,
    string? Failure);

/// <summary>A file whose bytes are in hand: a promised, pasted or fetched one, or a frame.</summary>
public sealed record PromisedFile(ReadOnlyMemory<byte> Bytes, string Extension, string Stem);

/// <summary>One frame taken from a video, with where it came from.</summary>
public sealed record VideoFrame(ReadOnlyMemory<byte> Bytes, string Extension, string Stem, VideoFrameSource Source);

/// <summary>The frames a video gave, and what was left out of it.</summary>
public sealed record TakenFrames(
    IReadOnlyList<VideoFrame> Frames,
    int OtherPeople,
    int OverlayOnPerson,
    IntakeEnd End,
    string? Failure);

/// <summary>Brings photographs into the set.</summary>
public interface IPhotographIntake
{
    /// <summary>Where the copies live; null while no data root is chosen.</summary>
    public string? IntakeRoot { get; }

    public Task<PhotographIntakeOutcome> IntakeAllAsync(
        SubjectClass subject, int trainingResolution, IReadOnlyList<string> paths,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken);

    public Task<DraftImage?> IntakeAsync(
        SubjectClass subject, int trainingResolution, ReadOnlyMemory<byte> bytes, string extension, string stem,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken);

    public Task<PhotographIntakeOutcome> IntakePromisedAsync(
        SubjectClass subject, int trainingResolution, IReadOnlyList<PromisedFile> files,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken);

    public Task<TakenFrames> TakeFramesAsync(string video, IProgress<JobProgress>? progress, CancellationToken cancellationToken);

    public Task<RecordingFrames> TakeRecordingFramesAsync(
        string framesFolder, string keptFolder, IProgress<JobProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>The intake the program runs: copies under the intake root, examined by the worker.</summary>
public sealed class PhotographIntake : IPhotographIntake
{
    /// <summary>Said for a job that ends without success and reports no error text.</summary>
    public const string CouldNotFinishReason =
        "Calletec could not finish examining your photographs. Your photographs are unchanged, and nothing left this machine.";

    public const string IntakeFolder = "intake";

    /// <summary>Scratch folders of intakes older than this are swept at launch.</summary>
    private static readonly TimeSpan LeftoverAge = TimeSpan.FromDays(1);

    private readonly IJobApi _jobs;
    private readonly IDataRootStore _roots;

    public PhotographIntake(IJobApi jobs, IDataRootStore roots)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(roots);
        _jobs = jobs;
        _roots = roots;
    }

    public string? IntakeRoot =>
        _roots.Current?.ProjectsRoot is { Length: > 0 } projects ? Path.Combine(projects, IntakeFolder) : null;

    public async Task<PhotographIntakeOutcome> IntakeAllAsync(
        SubjectClass subject, int trainingResolution, IReadOnlyList<string> paths,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var root = RequireRoot();
        var copies = new List<string>(paths.Count);
        var faulted = new List<string>();
        foreach (var path in paths)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return new PhotographIntakeOutcome([], faulted, IntakeEnd.Stopped, null);
            }

            try
            {
                var bytes = await File.ReadAllBytesAsync(path, CancellationToken.None).ConfigureAwait(false);
                var copy = Land(root, bytes, Path.GetExtension(path), Path.GetFileNameWithoutExtension(path));
                // Where the copy came from, so a delete can give back the copies of files still there.
                if (PhotographSource.Of(path) is { } source) PhotographCopies.RecordSource(copy, source);
                copies.Add(copy);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                faulted.Add(Path.GetFileName(path));
            }
        }

        return await ExamineAsync(subject, trainingResolution, copies, faulted, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DraftImage?> IntakeAsync(
        SubjectClass subject, int trainingResolution, ReadOnlyMemory<byte> bytes, string extension, string stem,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        var outcome = await IntakePromisedAsync(subject, trainingResolution, [new PromisedFile(bytes, extension, stem)],
            progress, cancellationToken).ConfigureAwait(false);
        if (outcome.Failure is not null)
        {
            throw new InvalidOperationException(outcome.Failure);
        }
        return outcome.Photographs.Count > 0 ? outcome.Photographs[0] : null;
    }

    public async Task<PhotographIntakeOutcome> IntakePromisedAsync(
        SubjectClass subject, int trainingResolution, IReadOnlyList<PromisedFile> files,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(files);
        var root = RequireRoot();
        var copies = new List<string>(files.Count);
        var faulted = new List<string>();
        foreach (var file in files)
        {
            try
            {
                copies.Add(Land(root, file.Bytes.ToArray(), file.Extension, file.Stem));
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                faulted.Add(file.Stem + NormalisedExtension(file.Extension));
            }
        }

        return await ExamineAsync(subject, trainingResolution, copies, faulted, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TakenFrames> TakeFramesAsync(string video, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(video);
        var scratch = Path.Combine(Path.GetTempPath(), $"calletec-frames-{Guid.NewGuid():N}");
        Directory.CreateDirectory(scratch);
        try
        {
            var outPath = Path.Combine(scratch, "frames.json");
            var end = await RunAsync(new JobRequest(PipelineJobKinds.Frames)
            {
                Parameters = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["video"] = video,
                    ["outDir"] = scratch,
                    ["out"] = outPath,
                },
            }, progress, cancellationToken).ConfigureAwait(false);
            if (end is not null)
            {
                return end.Value == IntakeEnd.Stopped
                    ? new TakenFrames([], 0, 0, IntakeEnd.Stopped, null)
                    : new TakenFrames([], 0, 0, IntakeEnd.Completed, null);
            }

            var result = DatasetPipelineRunners.ReadFramesResult(await File.ReadAllTextAsync(outPath, cancellationToken).ConfigureAwait(false));
            if (result is null)
            {
                return new TakenFrames([], 0, 0, IntakeEnd.Completed, CouldNotFinishReason);
            }

            var videoId = VideoFrameSource.NewVideoId();
            var frames = new List<VideoFrame>(result.Kept.Count);
            foreach (var kept in result.Kept)
            {
                var source = new VideoFrameSource(video, kept.TimeMs, kept.Frame, videoId);
                frames.Add(new VideoFrame(await File.ReadAllBytesAsync(kept.Path, cancellationToken).ConfigureAwait(false),
                    FrameExtension(kept.Path), FrameStem(source), source));
            }
            return new TakenFrames(frames, result.LeftOut.OtherPeople, result.LeftOut.OverlayOnPerson, IntakeEnd.Completed, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new TakenFrames([], 0, 0, IntakeEnd.Stopped, null);
        }
        catch (InvalidOperationException failure)
        {
            return new TakenFrames([], 0, 0, IntakeEnd.Completed, failure.Message);
        }
        finally
        {
            TryDelete(scratch);
        }
    }

    public async Task<RecordingFrames> TakeRecordingFramesAsync(
        string framesFolder, string keptFolder, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(framesFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(keptFolder);
        Directory.CreateDirectory(keptFolder);
        var outPath = Path.Combine(keptFolder, "frames.json");
        try
        {
            await RunAsync(new JobRequest(PipelineJobKinds.Frames)
            {
                Parameters = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["folder"] = framesFolder,
                    ["outDir"] = keptFolder,
                    ["out"] = outPath,
                    ["allPeople"] = "true",
                },
            }, progress, cancellationToken).ConfigureAwait(false);
            var result = DatasetPipelineRunners.ReadFramesResult(await File.ReadAllTextAsync(outPath, cancellationToken).ConfigureAwait(false));
            return result is null ? RecordingFrames.NoReader : RecordingFrames.From(result);
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException)
        {
            return RecordingFrames.NoReader with { Failure = failure.Message };
        }
    }

    /// <summary>Waits for a job the caller no longer follows, so it never runs on unseen.</summary>
    public static async Task SettleAsync(IJobApi jobs, JobId id)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        try
        {
            await jobs.CancelAsync(id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException or OperationCanceledException)
        {
        }
    }

    /// <summary>Removes scratch folders intakes left behind, older than a day.</summary>
    public static void SweepLeftovers(string projectsRoot, string scratchRoot, DateTime nowUtc)
    {
        foreach (var pattern in new[] { "calletec-fix-*", "calletec-crop-*", "calletec-frames-*", "calletec-intake-*" })
        {
            string[] found;
            try
            {
                found = Directory.Exists(scratchRoot) ? Directory.GetDirectories(scratchRoot, pattern) : [];
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var folder in found)
            {
                if (nowUtc - Directory.GetLastWriteTimeUtc(folder) > LeftoverAge)
                {
                    TryDelete(folder);
                }
            }
        }
    }

    /// <summary>A short tag of the bytes, so the same picture lands under one name.</summary>
    public static string ContentTag(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes), 0, 6).ToLowerInvariant();

    /// <summary>The extension a frame file keeps.</summary>
    public static string FrameExtension(string path) =>
        Path.GetExtension(path) is { Length: > 0 } extension ? extension : ".jpg";

    /// <summary>The stem a frame lands under: its video's name and where in it the frame was.</summary>
    public static string FrameStem(VideoFrameSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var video = Path.GetFileNameWithoutExtension(source.Video);
        return source.AtMilliseconds is { } at
            ? string.Create(CultureInfo.InvariantCulture, $"{video}-{at}ms")
            : source.Frame is { Length: > 0 } frame ? $"{video}-{Path.GetFileNameWithoutExtension(frame)}" : video;
    }

    private string RequireRoot() =>
        IntakeRoot ?? throw new InvalidOperationException("Photographs added this way need a chosen data root to live under.");

    private static string NormalisedExtension(string extension) =>
        string.IsNullOrEmpty(extension) ? ".jpg" : extension.StartsWith('.') ? extension : "." + extension;

    /// <summary>Writes the bytes under the intake root once, and names where.</summary>
    private static string Land(string root, byte[] bytes, string extension, string stem)
    {
        Directory.CreateDirectory(root);
        var name = (string.IsNullOrWhiteSpace(stem) ? "photograph" : stem) + "-" + ContentTag(bytes) + NormalisedExtension(extension).ToLowerInvariant();
        var path = Path.Combine(root, name);
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, bytes);
        }
        return path;
    }

    private async Task<PhotographIntakeOutcome> ExamineAsync(
        SubjectClass subject, int trainingResolution, List<string> copies, List<string> faulted,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        if (copies.Count == 0)
        {
            return new PhotographIntakeOutcome([], faulted, IntakeEnd.Completed, null);
        }

        var scratch = Path.Combine(Path.GetTempPath(), $"calletec-intake-{Guid.NewGuid():N}");
        Directory.CreateDirectory(scratch);
        try
        {
            var outPath = Path.Combine(scratch, "analyze.json");
            var end = await RunAsync(new JobRequest(PipelineJobKinds.Analyze)
            {
                Parameters = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["paths"] = string.Join(PipelineParameters.PathSeparator, copies),
                    ["out"] = outPath,
                    ["subject"] = subject.ToString().ToLowerInvariant(),
                    ["trainingResolution"] = trainingResolution.ToString(CultureInfo.InvariantCulture),
                },
            }, progress, cancellationToken).ConfigureAwait(false);

            // A stopped examination still hands back what it examined before the stop.
            var result = File.Exists(outPath)
                ? AppJson.DeserializeOptions<PipelineAnalyzeResult>(
                    await File.ReadAllTextAsync(outPath, CancellationToken.None).ConfigureAwait(false),
                    EvaluationJson.Options)
                : null;
            var photographs = new List<DraftImage>();
            if (result is not null)
            {
                int count = Math.Min(result.Analyses.Count, result.Evaluations.Count);
                for (int i = 0; i < count; i++)
                {
                    photographs.Add(new DraftImage(result.Analyses[i], result.Evaluations[i]));
                }
            }
            return new PhotographIntakeOutcome(photographs, faulted, end ?? IntakeEnd.Completed, null);
        }
        catch (InvalidOperationException failure)
        {
            return new PhotographIntakeOutcome([], faulted, IntakeEnd.Completed, failure.Message);
        }
        finally
        {
            TryDelete(scratch);
        }
    }

    /// <summary>Runs a job to its end; returns Stopped when the caller stopped it, null when it finished.</summary>
    private async Task<IntakeEnd?> RunAsync(JobRequest request, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return IntakeEnd.Stopped;
        }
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
            await SettleAsync(_jobs, id).ConfigureAwait(false);
            return IntakeEnd.Stopped;
        }

        JobSnapshot? status = await _jobs.GetStatusAsync(id, CancellationToken.None).ConfigureAwait(false);
        if (status is null || status.State != JobState.Succeeded || last?.Error is not null)
        {
            throw new InvalidOperationException(status?.Error ?? last?.Error ?? CouldNotFinishReason);
        }
        return null;
    }

    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
