/*
 * Checks DatasetPreparer, which repairs photographs through an IDatasetFixService and adds
 * close-up copies through an ICropCopyService, then writes the results back into a
 * WizardProjectDraft. The fakes return fixed readings under /projects/repaired and
 * /projects/cropped, so the counts, the declined copies, the draft's images and its taken-out list
 * can be asserted exactly. Each test builds a draft from Photograph readings evaluated for a
 * person at 1024 and runs the whole set under a given pair of permissions. A failing repair has to
 * come back wrapped in DatasetPreparationException, together with the outcome reached so far.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using DradeDor.Wizard;

namespace DradeDor.Tests.NewLikeness;

public sealed class PreparationTests
{
    /// <summary>
    /// A fixed reading of a sharp 2000×3000 JPEG with one front-facing face. Only the face size can
    /// vary; close-ups pass 400 against the default 120.
    /// </summary>
    private static ImageAnalysis Reading(string path, int faceW = 120) => new()
    {
        Path = path, Ok = true, Width = 2000, Height = 3000, ShortSide = 2000, Format = "JPEG", Sharpness = 60,
        FaceCount = 1, FaceW = faceW, FaceH = faceW, FaceX = 900, FaceY = 600, FaceDirection = "front",
    };

    /// <summary>
    /// Evaluates the reading for a person at training resolution 1024 so the image carries the same
    /// verdict a real import would give it.
    /// </summary>
    private static DraftImage Photograph(string path)
    {
        var reading = Reading(path);
        return new DraftImage(reading, ImageEvaluator.Evaluate(reading, SubjectClass.Person, 1024));
    }

    /// <summary>
    /// Loads the given images into a fresh Krea2Profile draft, in the order they were passed.
    /// </summary>
    private static WizardProjectDraft Draft(params DraftImage[] images)
    {
        var draft = new WizardProjectDraft(new Krea2Profile());
        draft.LoadImages(images);
        return draft;
    }

    /// <summary>Repairs every photograph it is handed into a copy under "repaired".</summary>
    private sealed class Fixer : IDatasetFixService
    {
        /// <summary>
        /// Counts FixAsync calls. The first test expects one call for two photographs, so the
        /// preparer hands over the whole set in one batch.
        /// </summary>
        public int Calls { get; private set; }

        public string? RepairRoot => "/projects/repaired";

        public Task<IReadOnlyList<FixedImage>> FixAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<DraftImage> images,
            IProgress<JobProgress>? progress, CancellationToken cancellationToken)
        {
            Calls++;
            IReadOnlyList<FixedImage> made = [.. images.Select(image =>
            {
                // The copy keeps the original file name under /projects/repaired and raises
                // sharpness from 60 to 150. For example /photos/a.jpg becomes
                // /projects/repaired/a.jpg, which the first test expects as PreparedPath.
                var copy = Reading("/projects/repaired/" + Path.GetFileName(image.Path)) with { Sharpness = 150 };
                // Each FixedImage pairs the original path with the evaluated copy, and the
                // preparer uses that pair to find the record to update.
                return new FixedImage(image.Path, copy, ImageEvaluator.Evaluate(copy, subject, trainingResolution));
            })];
            return Task.FromResult(made);
        }

        /// <summary>
        /// Re-examining yields nothing, so only FixAsync shapes the tests' outcomes.
        /// </summary>
        public Task<IReadOnlyList<FixedImage>> ReexamineAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<DraftImage> images,
            IProgress<JobProgress>? progress, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<FixedImage>>([]);
    }

    /// <summary>Crops a close-up of each photograph; the copies train unless told otherwise.</summary>
    private sealed class Cropper(bool copiesTrain = true) : ICropCopyService
    {
        /// <summary>
        /// A path already under /projects/cropped predicts no crop, so a close-up is not cropped
        /// again. Otherwise /photos/a.jpg predicts /projects/cropped/a-closeup.png.
        /// </summary>
        public string? PredictedCropPath(DraftImage image) =>
            image.Path.StartsWith("/projects/cropped/", StringComparison.Ordinal) ? null : "/projects/cropped/" + Path.GetFileNameWithoutExtension(image.Path) + "-closeup.png";

        public Task<DraftImage?> CropCopyAsync(SubjectClass subject, int trainingResolution, DraftImage image,
            IProgress<JobProgress>? progress, CancellationToken cancellationToken)
        {
            // The null-forgiving operator holds only for originals, which are the only images
            // handed in here. A sharpness of 150 lets the close-up train, and a sharpness of 1
            // makes it fail evaluation.
            var reading = Reading(PredictedCropPath(image)!, faceW: 400) with { Sharpness = copiesTrain ? 150 : 1 };
            return Task.FromResult<DraftImage?>(new DraftImage(reading, ImageEvaluator.Evaluate(reading, subject, trainingResolution)));
        }
    }

    [Fact]
    public async Task Preparing_repairs_what_can_be_repaired_and_keeps_close_ups_beside_the_originals()
    {
        var first = Photograph("/photos/a.jpg");
        first.IsFavourite = true;
        var draft = Draft(first, Photograph("/photos/b.jpg"));
        var fixer = new Fixer();

        // Two photographs with both permissions give two repairs and two close-ups. The close-ups
        // sit beside the originals, so the draft ends with four images.
        var outcome = await new DatasetPreparer(fixer, new Cropper(), foldCase: false)
            .PrepareAsync(draft, new PreparationPermissions(true, true), PreparationScope.WholeSet, new Progress<PreparationStep>(), CancellationToken.None);

        Assert.Equal(2, outcome.Repaired);
        Assert.Equal(2, outcome.Cropped);
        Assert.True(outcome.NothingLeft);
        Assert.Equal(4, draft.Images.Count);
        // The repaired record keeps the photograph and the person's choices, and names its copy.
        var repaired = draft.Images.Single(image => image.Path == "/photos/a.jpg");
        // The repaired record keeps its original path, so choices made on it such as favouriting
        // survive, and the copy is named separately through PreparedPath.
        Assert.Equal("/projects/repaired/a.jpg", repaired.PreparedPath);
        Assert.True(repaired.IsFavourite);
        Assert.Equal(1, fixer.Calls);
    }

    [Fact]
    public async Task Without_the_pass_nothing_is_repaired_or_cropped()
    {
        var draft = Draft(Photograph("/photos/a.jpg"));
        var fixer = new Fixer();

        var outcome = await new DatasetPreparer(fixer, new Cropper(), foldCase: false)
            .PrepareAsync(draft, new PreparationPermissions(false, false), PreparationScope.WholeSet, new Progress<PreparationStep>(), CancellationToken.None);

        // With both permissions off, the outcome is all zeros plus the flag true, FixAsync is
        // never called and no PreparedPath is set.
        Assert.Equal(new PreparationOutcome(0, 0, true, 0), outcome);
        Assert.Equal(0, fixer.Calls);
        Assert.Null(Assert.Single(draft.Images).PreparedPath);
    }

    [Fact]
    public async Task A_close_up_that_cannot_train_is_declined_and_remembered()
    {
        var draft = Draft(Photograph("/photos/a.jpg"));

        // Only the second permission is granted, and the Cropper makes copies that cannot train.
        var outcome = await new DatasetPreparer(new Fixer(), new Cropper(copiesTrain: false), foldCase: false)
            .PrepareAsync(draft, new PreparationPermissions(false, true), PreparationScope.WholeSet, new Progress<PreparationStep>(), CancellationToken.None);

        Assert.Equal(1, outcome.Declined);
        Assert.Equal(0, outcome.Cropped);
        Assert.Single(draft.Images);
        // The declined close-up is not added to the draft, but its stem is kept in TakenOut so it
        // can be recognised later.
        Assert.Contains("a-closeup", draft.TakenOut);
        Assert.Equal("Cropped 1 close-up copy. None could train, so none were kept.",
            DatasetPreparer.DescribeArrivalPass(outcome.Repaired, outcome.Cropped, outcome.Declined));
    }

    [Fact]
    public async Task A_failing_repair_carries_what_was_done_before_it()
    {
        var draft = Draft(Photograph("/photos/a.jpg"));

        // FailingFixer throws as soon as FixAsync is called rather than returning a faulted task.
        // The preparer still has to wrap the exception.
        var failure = await Assert.ThrowsAsync<DatasetPreparationException>(() =>
            new DatasetPreparer(new FailingFixer(), new Cropper(), foldCase: false)
                .PrepareAsync(draft, new PreparationPermissions(true, true), PreparationScope.WholeSet, new Progress<PreparationStep>(), CancellationToken.None));

        // The repair failed before anything finished, so the carried outcome is all zeros with the
        // flag false, and the worker's exception is kept as the inner exception.
        Assert.Equal(new PreparationOutcome(0, 0, false, 0), failure.Outcome);
        Assert.IsType<InvalidOperationException>(failure.InnerException);
    }

    private sealed class FailingFixer : IDatasetFixService
    {
        public string? RepairRoot => "/projects/repaired";

        public Task<IReadOnlyList<FixedImage>> FixAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<DraftImage> images,
            IProgress<JobProgress>? progress, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("The worker stopped.");

        public Task<IReadOnlyList<FixedImage>> ReexamineAsync(SubjectClass subject, int trainingResolution, IReadOnlyList<DraftImage> images,
            IProgress<JobProgress>? progress, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<FixedImage>>([]);
    }
}
