/*
 * Stand-ins a wizard screen falls back on when it is built without a service: each answers
 * "nothing here" without touching a disk, a worker or the network.
 */
using Avalonia.Media;
using Calletec.Core.Common;
using Calletec.Infrastructure.Jobs;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Wizard.FolderBrowsing;

namespace DradeDor.Wizard;

/// <summary>
/// Both passes answer every call, whatever images are passed, with an empty list that is already
/// complete, and RepairRoot stays null as the contract allows while no data root is chosen.
/// </summary>
public sealed class InertDatasetFixService : IDatasetFixService
{
    /// <summary>
    /// Holds no state, so this one shared instance can serve every screen.
    /// </summary>
    public static InertDatasetFixService Instance { get; } = new();

    public string? RepairRoot => null;

    public Task<IReadOnlyList<FixedImage>> FixAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<DraftImage> images,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<FixedImage>>([]);

    public Task<IReadOnlyList<FixedImage>> ReexamineAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<DraftImage> images,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<FixedImage>>([]);
}

public sealed class InertThumbnailLoader : IThumbnailLoader
{
    public static InertThumbnailLoader Instance { get; } = new();

    /// <summary>
    /// Completes at once with null for any file and width.
    /// </summary>
    public Task<IImage?> LoadAsync(string file, int width, CancellationToken cancellationToken) => Task.FromResult<IImage?>(null);
}

public sealed class InertCropCopyService : ICropCopyService
{
    public static InertCropCopyService Instance { get; } = new();

    /// <summary>
    /// Null is the contract's answer for no data root or no crop, and CropCopyAsync likewise
    /// returns null, meaning nothing to crop.
    /// </summary>
    public string? PredictedCropPath(DraftImage image) => null;

    public Task<DraftImage?> CropCopyAsync(SubjectClass subject, int trainingResolution, DraftImage image,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken) => Task.FromResult<DraftImage?>(null);
}

public sealed class InertStagedModelLocator : IStagedModelLocator
{
    public static InertStagedModelLocator Instance { get; } = new();

    /// <summary>
    /// Reports every artifact as not staged, so optional models are never asked for.
    /// </summary>
    public string? PathIfStaged(string artifactId) => null;
}

public sealed class InertPhotographIntake : IPhotographIntake
{
    public static InertPhotographIntake Instance { get; } = new();

    /// <summary>
    /// PhotographIntake throws from RequireRoot when its root is null, but this one returns empty
    /// outcomes instead.
    /// </summary>
    public string? IntakeRoot => null;

    /// <summary>
    /// The outcome is Completed with no Failure, so JobProjectImportService.ImportFolderAsync
    /// neither throws FolderReadOverdueException nor InvalidOperationException and returns an empty
    /// list.
    /// </summary>
    public Task<PhotographIntakeOutcome> IntakeAllAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<string> paths,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken) =>
        Task.FromResult(new PhotographIntakeOutcome([], [], IntakeEnd.Completed, null));

    public Task<DraftImage?> IntakeAsync(SubjectClass subject, int trainingResolution, ReadOnlyMemory<byte> bytes, string extension, string stem,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken) => Task.FromResult<DraftImage?>(null);

    public Task<PhotographIntakeOutcome> IntakePromisedAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<PromisedFile> files,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken) =>
        Task.FromResult(new PhotographIntakeOutcome([], [], IntakeEnd.Completed, null));

    /// <summary>
    /// With no frames and End Completed, the import loop skips the frame intake and moves to the
    /// next video rather than returning early as it would on Stopped.
    /// </summary>
    public Task<TakenFrames> TakeFramesAsync(string video, IProgress<JobProgress>? progress, CancellationToken cancellationToken) =>
        Task.FromResult(new TakenFrames([], 0, 0, IntakeEnd.Completed, null));

    /// <summary>
    /// Answers with the same NoReader value PhotographIntake gives when it cannot read the frames
    /// result.
    /// </summary>
    public Task<RecordingFrames> TakeRecordingFramesAsync(string framesFolder, string keptFolder,
        IProgress<JobProgress>? progress, CancellationToken cancellationToken) => Task.FromResult(RecordingFrames.NoReader);
}
