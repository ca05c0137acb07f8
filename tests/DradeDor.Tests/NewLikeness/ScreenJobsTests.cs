/*
 * Exercises NewLikenessViewModel jobs end to end with real intake over a temporary root, or inert
 * intake where only the draft matters. The tests cover importing an empty folder, bringing in
 * video frames, setting aside near-duplicates by perceptual hash, the wording and order of start
 * refusals, the runtime resolver the composition root registers, and renaming from the Name step
 * through the identity store. Fakes replace the folder picker, frame extraction and app data
 * paths, while the rest runs as the program wires it.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Runtime;
using Calletec.Runtime.Resolution;
using DradeDor.Composition;
using DradeDor.Likeness;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.NewLikeness;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Tests.NewLikeness;

public sealed class ScreenJobsTests
{
    private sealed class ChosenFolder(string folder) : IFolderPicker
    {
        /// <summary>
        /// Returns the same folder whatever title is asked for, so choosing a folder needs no
        /// dialog.
        /// </summary>
        public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default) =>
            Task.FromResult<string?>(folder);
    }

    /// <summary>
    /// A square 1024 reading with a large centred face. Sharpness and the perceptual hash are set
    /// by the caller so duplicates and their ranking can be arranged.
    /// </summary>
    private static DraftImage Photograph(string path, double sharpness, string phash)
    {
        var reading = new ImageAnalysis
        {
            Path = path, Ok = true, Width = 1024, Height = 1024, ShortSide = 1024, Format = "JPEG", Sharpness = sharpness,
            FaceCount = 1, FaceW = 400, FaceH = 400, FaceX = 312, FaceY = 200, FaceDirection = "front", Phash = phash,
        };
        return new DraftImage(reading, ImageEvaluator.Evaluate(reading, SubjectClass.Person, 1024));
    }

    [Fact]
    public async Task An_empty_folder_is_refused_with_the_screens_own_words_and_nothing_goes_to_the_worker()
    {
        using var root = new TempRoot();
        var empty = Directory.CreateDirectory(Path.Combine(root.Folder, "empty")).FullName;
        var jobs = new AnalyzingJobApi();
        var screen = new NewLikenessViewModel(new WizardProjectDraft(new Krea2Profile()),
            new JobProjectImportService(new PhotographIntake(jobs, root)), new FolderPreviewViewModel(new ChosenFolder(empty)),
            InertThumbnailLoader.Instance, new InlineUiDispatcher());
        screen.UploadAgreement.Agreed = true;

        await screen.ChooseFolderCommand.ExecuteAsync(null);

        // The empty folder ends with the screen's own message, and no analyze job is submitted.
        Assert.Equal("No photographs arrived.", screen.ImportOutcome);
        Assert.Empty(jobs.Submitted);
        Assert.False(screen.HasPhotographs);
    }

    /// <summary>The program's intake, with every video giving one frame.</summary>
    private sealed class OneFrameVideos(IPhotographIntake intake) : IPhotographIntake
    {
        public string? IntakeRoot => intake.IntakeRoot;
        public Task<PhotographIntakeOutcome> IntakeAllAsync(SubjectClass subject, int resolution, IReadOnlyList<string> paths,
            IProgress<JobProgress>? progress, CancellationToken stop) => intake.IntakeAllAsync(subject, resolution, paths, progress, stop);
        public Task<DraftImage?> IntakeAsync(SubjectClass subject, int resolution, ReadOnlyMemory<byte> bytes, string extension, string stem,
            IProgress<JobProgress>? progress, CancellationToken stop) => intake.IntakeAsync(subject, resolution, bytes, extension, stem, progress, stop);
        public Task<PhotographIntakeOutcome> IntakePromisedAsync(SubjectClass subject, int resolution, IReadOnlyList<PromisedFile> files,
            IProgress<JobProgress>? progress, CancellationToken stop) => intake.IntakePromisedAsync(subject, resolution, files, progress, stop);
        /// <summary>
        /// Returns one four-byte frame marked Completed without opening the video. The clip.mp4
        /// path below never needs to exist, and the frame then goes through the wrapped intake as
        /// raw bytes.
        /// </summary>
        public Task<TakenFrames> TakeFramesAsync(string video, IProgress<JobProgress>? progress, CancellationToken stop) =>
            Task.FromResult(new TakenFrames([new VideoFrame(new byte[] { 0xFF, 0xD8, 0xFF, 1 }, ".jpg", "frame", new VideoFrameSource(video, 0, "1"))], 0, 0, IntakeEnd.Completed, null));
        public Task<RecordingFrames> TakeRecordingFramesAsync(string framesFolder, string keptFolder,
            IProgress<JobProgress>? progress, CancellationToken stop) => intake.TakeRecordingFramesAsync(framesFolder, keptFolder, progress, stop);
    }

    [Fact]
    public async Task A_video_read_to_its_end_brings_its_frame_in_as_a_photograph()
    {
        using var root = new TempRoot();
        var intake = new OneFrameVideos(new PhotographIntake(new AnalyzingJobApi(), root));
        var screen = new NewLikenessViewModel(new WizardProjectDraft(new Krea2Profile()), new JobProjectImportService(intake),
            new FolderPreviewViewModel(), InertThumbnailLoader.Instance, new InlineUiDispatcher(), intake: intake);
        screen.UploadAgreement.Agreed = true;

        // The video path reaches the screen as an ordinary path, and the screen sends it through
        // the intake's frame taking.
        await screen.BeginImportPathsAsync([Path.Combine(root.Folder, "clip.mp4")]);

        Assert.True(screen.HasPhotographs);
    }

    [Fact]
    public void A_near_duplicate_is_set_aside_the_owners_pick_wins_and_Calletecs_picks_bring_it_back()
    {
        var draft = new WizardProjectDraft(new Krea2Profile());
        // Each pair of these 64-bit hashes differs in at least 32 bits. The twin's hash differs
        // from a0's in one bit and its sharpness is 60 against 150, so the twin is the
        // near-duplicate that gets set aside.
        string[] hashes = ["0000000000000000", "00000000ffffffff", "ffffffff00000000", "ffffffffffffffff", "0f0f0f0f0f0f0f0f", "f0f0f0f0f0f0f0f0"];
        draft.LoadImages([
            .. hashes.Select((hash, i) => Photograph($"/photos/a{i}.jpg", 150, hash)),
            Photograph("/photos/b-twin.jpg", 60, "0000000000000001"),
        ]);
        var screen = new NewLikenessViewModel(draft, new JobProjectImportService(InertPhotographIntake.Instance),
            new FolderPreviewViewModel(), InertThumbnailLoader.Instance, new InlineUiDispatcher());
        DraftImage Image(string path) => draft.Images.Single(image => image.Path == path);

        // After the reset, the sharper a0 is kept and its twin is left out.
        screen.ResetToCalletecsPicks();
        Assert.True(Image("/photos/a0.jpg").Include);
        Assert.False(Image("/photos/b-twin.jpg").Include);

        // Choosing the twin by hand overrides the duplicate rule.
        screen.ChooseCommand.Execute(screen.Tiles.Single(tile => tile.Path == "/photos/b-twin.jpg"));
        Assert.True(Image("/photos/b-twin.jpg").Include);

        // Resetting the picks again discards the hand choice and sets the twin aside once more.
        screen.ResetToCalletecsPicks();
        Assert.False(Image("/photos/b-twin.jpg").Include);
    }

    [Fact]
    public void Start_refusals_name_each_missing_piece_in_the_order_the_person_meets_them()
    {
        Assert.Null(NewLikenessViewModel.ComposeStartRefusal(false, 6, () => true, "Marisol"));
        // Whitespace counts as no name, and " Al " counts as too short, so the name is trimmed
        // before its length is checked.
        Assert.Equal(NewLikenessViewModel.NameAbsentRefusal, NewLikenessViewModel.ComposeStartRefusal(false, 6, () => true, "  "));
        Assert.Equal(NewLikenessViewModel.NameTooShortRefusal, NewLikenessViewModel.ComposeStartRefusal(false, 6, () => true, " Al "));
        // With no photographs to train on, the callback chooses the refusal: true gives
        // NothingToTrainOnRefusal and false gives NothingUsableRefusal.
        Assert.Equal(NewLikenessViewModel.NothingToTrainOnRefusal, NewLikenessViewModel.ComposeStartRefusal(false, 0, () => true, "Marisol"));
        Assert.Equal(NewLikenessViewModel.NothingUsableRefusal, NewLikenessViewModel.ComposeStartRefusal(false, 0, () => false, "Marisol"));

        // All causes are raised together. The exact list of five shows that the three model, tool
        // and Cloud GPU flags merge into one sentence, and that a running training comes first and
        // credits last.
        var causes = NewLikenessViewModel.ComposeStartRefusalCauses(false, 6, () => true, "Marisol", needsCloudGpuSetup: true,
            runRefusal: "A training is running.", needsUploadAgreement: true, needsLocalModels: true, needsLocalTools: true,
            ageQuestionRefusal: "Confirm the ages.", noCreditsRefusal: "No credits.");
        Assert.Equal(
            ["A training is running.", NewLikenessViewModel.UploadAgreementRefusal,
             "Install the models from Settings, or set up Cloud GPU, before you start.", "Confirm the ages.", "No credits."],
            causes);
    }

    [Fact]
    public void The_program_hands_the_screens_the_runtime_resolver_they_check_the_tools_with()
    {
        var services = new ServiceCollection();
        services.AddCalletecRuntime();
        services.AddDradeDor();
        using var provider = services.BuildServiceProvider();

        var resolver = provider.GetService<Func<IRuntimeResolver>>();

        Assert.NotNull(resolver);
        // The registered factory hands back the same instance that the container resolves for
        // IRuntimeResolver.
        Assert.Same(provider.GetRequiredService<IRuntimeResolver>(), resolver());
    }

    /// <summary>
    /// App data paths rooted at the test folder, so the identity store writes only there.
    /// </summary>
    private sealed class DataRoot(string root) : Calletec.Infrastructure.Journal.IAppDataPaths
    {
        public string Root => root;
        public string JournalPath => Path.Combine(root, "journal");
        public string JournalDatabasePath => Path.Combine(root, "journal.db");
    }

    [Fact]
    public void A_rename_asked_from_the_rail_opens_the_Name_step_and_keeps_the_typed_name()
    {
        using var root = new TempRoot();
        var identities = new FileLikenessIdentityStore(new DataRoot(root.Folder), TimeProvider.System);
        var vera = identities.StartNew("Vera");
        var versions = new ChosenVersion(new JsonLinesChosenVersionJournal(Path.Combine(root.Folder, "versions.jsonl")));
        var draft = new WizardProjectDraft(new Krea2Profile()) { Trigger = "Vera" };
        draft.LoadImages([Photograph("/photos/a.jpg", 150, "0000000000000000")]);
        var screen = new NewLikenessViewModel(draft, new JobProjectImportService(InertPhotographIntake.Instance),
            new FolderPreviewViewModel(), InertThumbnailLoader.Instance, new InlineUiDispatcher(),
            identities: identities, registry: new LikenessRegistry(identities, versions));

        // AskForTheName reports success and moves the screen to the Name step.
        Assert.True(screen.AskForTheName());
        Assert.Equal(NewLikenessStep.Name, screen.Step);
        screen.Name = "Oriel";
        // Going back from the Name step saves the typed name into the identity store under Vera's
        // id.
        screen.BackCommand.Execute(null);

        Assert.Equal(NewLikenessStep.Choose, screen.Step);
        Assert.Equal("Oriel", identities.NameOf(vera.Id));
    }
}
