/*
 * Reads a chosen folder into the set: the photographs in it go through the intake (copies under
 * the intake root, examined by the worker), and each video in it gives the frames the worker takes
 * from it. A read that stalls hands back what it read before in FolderReadOverdueException.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Wizard;

/// <summary>Reads a folder of photographs into examined records.</summary>
public interface IProjectImportService
{
    public Task<IReadOnlyList<DraftImage>> ImportFolderAsync(
        string folder,
        SubjectClass subject,
        int trainingResolution,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken);
}

/// <summary>The folder read stopped answering; <see cref="Read"/> is what arrived before.</summary>
public sealed class FolderReadOverdueException : Exception
{
    public FolderReadOverdueException(IReadOnlyList<DraftImage> read)
        : base("The photograph reader stopped answering.")
    {
        ArgumentNullException.ThrowIfNull(read);
        Read = read;
    }

    public IReadOnlyList<DraftImage> Read { get; }
}

/// <summary>Imports a folder through the worker's frames and analyze jobs.</summary>
public sealed class JobProjectImportService : IProjectImportService
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".webm", ".mkv", ".avi",
    };

    private readonly IPhotographIntake _intake;

    public JobProjectImportService(IPhotographIntake intake)
    {
        ArgumentNullException.ThrowIfNull(intake);
        _intake = intake;
    }

    /// <summary>Whether <paramref name="path"/> names a video frames are taken from.</summary>
    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));

    public async Task<IReadOnlyList<DraftImage>> ImportFolderAsync(
        string folder,
        SubjectClass subject,
        int trainingResolution,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var files = Directory.EnumerateFiles(folder).Order(StringComparer.OrdinalIgnoreCase).ToList();
        var photographs = files.Where(PhotographFormats.IsAccepted).ToList();
        var read = new List<DraftImage>();

        foreach (var video in files.Where(IsVideo))
        {
            var taken = await _intake.TakeFramesAsync(video, progress, cancellationToken).ConfigureAwait(false);
            if (taken.End is IntakeEnd.Stopped)
            {
                return read;
            }
            if (taken.Frames.Count > 0)
            {
                var fromFrames = await _intake.IntakePromisedAsync(subject, trainingResolution,
                    [.. taken.Frames.Select(frame => new PromisedFile(frame.Bytes, frame.Extension, frame.Stem))],
                    progress, cancellationToken).ConfigureAwait(false);
                read.AddRange(fromFrames.Photographs);
                if (fromFrames.End is IntakeEnd.TimedOut)
                {
                    throw new FolderReadOverdueException(read);
                }
            }
        }

        if (photographs.Count > 0)
        {
            var outcome = await _intake.IntakeAllAsync(subject, trainingResolution, photographs, progress, cancellationToken)
                .ConfigureAwait(false);
            read.AddRange(outcome.Photographs);
            if (outcome.End is IntakeEnd.TimedOut)
            {
                throw new FolderReadOverdueException(read);
            }
            if (outcome.Failure is not null && read.Count == 0)
            {
                throw new InvalidOperationException(outcome.Failure);
            }
        }

        return read;
    }
}
