/*
 * Checks the review gallery of NewLikenessViewModel against an in-memory draft. Posted UI work is
 * queued and run only when a test drains it, which shows that choices made on tiles reach the
 * draft and that Start stays refused with a reason until the screen is ready. The last test starts
 * a run as a woman and composes the project document to read back the subject word.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using DradeDor.Navigation;
using DradeDor.Sections.NewLikeness;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;

namespace DradeDor.Tests.NewLikeness;

public sealed class ReviewTests
{
    /// <summary>Runs posted work when the test says so, as the UI thread would after construction.</summary>
    private sealed class Queued : IUiDispatcher
    {
        /// <summary>
        /// Actions posted to the queue wait here until Drain runs them.
        /// </summary>
        private readonly Queue<Action> _work = new();

        /// <summary>
        /// Reports the caller as on the UI thread, yet Post still defers, so work is not run
        /// inline.
        /// </summary>
        public bool CheckAccess() => true;

        public void Post(Action action) => _work.Enqueue(action);

        /// <summary>
        /// Loops until the queue is empty, so actions posted by other actions during the drain also
        /// run.
        /// </summary>
        public void Drain()
        {
            while (_work.TryDequeue(out var action))
                action();
        }
    }

    private static DraftImage Photograph(string path)
    {
        var reading = new ImageAnalysis
        {
            Path = path, Ok = true, Width = 2000, Height = 3000, ShortSide = 2000, Format = "JPEG", Sharpness = 60,
            FaceCount = 1, FaceW = 120, FaceH = 120, FaceX = 900, FaceY = 600, FaceDirection = "front",
        };
        return new DraftImage(reading, ImageEvaluator.Evaluate(reading, SubjectClass.Person, 1024));
    }

    /// <summary>
    /// Builds a draft of photographs named p0 to pN-1 with inert import and thumbnails. It drains
    /// once after construction so the tiles the constructor posts exist before any assert.
    /// </summary>
    private static (NewLikenessViewModel Screen, WizardProjectDraft Draft, Queued Ui) Screen(int photographs, IRunAsked? runAsked = null)
    {
        var draft = new WizardProjectDraft(new Krea2Profile());
        draft.LoadImages([.. Enumerable.Range(0, photographs).Select(i => Photograph($"/photos/p{i}.jpg"))]);
        var ui = new Queued();
        var screen = new NewLikenessViewModel(draft, new JobProjectImportService(InertPhotographIntake.Instance), new FolderPreviewViewModel(),
            InertThumbnailLoader.Instance, ui, runAsked: runAsked);
        ui.Drain();
        return (screen, draft, ui);
    }

    [Fact]
    public void The_gallery_shows_the_set_and_a_photograph_left_out_and_favoured_is_held_in_the_draft()
    {
        var (screen, draft, ui) = Screen(6);

        Assert.Equal(6, screen.Tiles.Count);
        var first = screen.Tiles[0];
        var going = first.WillTrain;

        // Choose flips inclusion. The new value has to show on both the tile and the draft image
        // with the same path, after the posted update is drained.
        screen.ChooseCommand.Execute(first);
        ui.Drain();
        Assert.NotEqual(going, first.WillTrain);
        Assert.NotEqual(going, draft.Images.Single(image => image.Path == first.Path).WillTrain);

        // Picks the first tile that can be favourited and is not yet a favourite, so the command
        // is seen switching favourite on.
        var second = screen.Tiles.First(tile => tile.CanFavourite && !tile.IsFavourite);
        screen.FavouriteCommand.Execute(second);
        ui.Drain();
        Assert.True(draft.Images.Single(image => image.Path == second.Path).IsFavourite);
    }

    [Fact]
    public void Start_is_refused_with_the_screens_own_reason_while_nothing_is_ready()
    {
        // With no photographs, both CanStart and the command refuse, and the screen supplies a
        // non-blank reason.
        var (screen, _, _) = Screen(0);

        Assert.False(screen.CanStart);
        Assert.False(screen.StartCommand.CanExecute(null));
        Assert.False(string.IsNullOrWhiteSpace(screen.StartRefusal));
    }

    [Fact]
    public void A_likeness_started_as_a_woman_is_trained_with_woman_as_its_subject_word()
    {
        var asked = new RunAsked();
        var (screen, draft, ui) = Screen(6, asked);
        screen.Name = "Ada Walker";
        screen.ChosenSubjectClass = SubjectClass.Woman;
        screen.UploadAgreement.Agreed = true;
        ui.Drain();

        screen.StartCommand.Execute(null);
        ui.Drain();

        Assert.True(asked.IsAsked);
        // The document is composed straight from the draft, so "woman" shows that choosing the
        // subject class on the screen reached the draft.
        Assert.Equal("woman", WizardProjectDocument.Compose(draft, "Ada Walker", "/projects/ada", DateTimeOffset.UnixEpoch, "ada", null).SubjectDescriptor);
    }
}
