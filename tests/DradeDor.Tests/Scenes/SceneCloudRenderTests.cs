/*
 * Drives the Scenes screen through a cloud render against one in-memory fake that stands in for
 * every cloud, session, journal and record service the view model takes. Screen builds a view
 * model over a temporary root with one trained run and a scene text. RenderConfirmingTheCost
 * starts the render, waits for the notice box to change, checks that it asks about a cloud render,
 * presses go-on and then awaits the render. The fake records the start request and the journal
 * entry, writes a result file only when it is told it delivers, and throws a revoked-model
 * exception from start when given withdrawn text.
 */
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Journal;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Likeness;
using DradeDor.Sections.Scenes;

namespace DradeDor.Tests.Scenes;

/// <summary>A scene rendered on Calletec Cloud from Scenes: cost asked, job started, journalled,
/// followed, its picture brought into the gallery.</summary>
public sealed class SceneCloudRenderTests : IDisposable
{
    /// <summary>The cloud as the screen sees it: quotes, starts, reads, delivers, completes.</summary>
    private sealed class Cloud(bool delivers, string? withdrawn = null) : ICalletecCloudJobStarter, ICalletecCloudJobPoll, ICalletecCloudJobQuote,
        ICalletecCloudTierCatalog, ICalletecCloudOptInStore, ICalletecCloudTierSelectionStore, ICalletecTrainingSetupChoice,
        ICalletecCloudSession, ICalletecCloudJobJournal, ITechnicalRecord
    {
        /// <summary>
        /// Backs InFlight: Record appends an entry and Clear removes every entry with the given job
        /// id, so a test can see whether a job was left in flight.
        /// </summary>
        private readonly List<CalletecCloudJournalEntry> _journal = [];
        /// <summary>
        /// Started and Recorded stay null until the view model calls TryStartAsync or Record. The
        /// consent test relies on Recorded staying null.
        /// </summary>
        public CalletecCloudJobStartRequest? Started { get; private set; }
        public CalletecCloudJournalEntry? Recorded { get; private set; }
        public bool Completed { get; private set; }

        /// <summary>
        /// Every request is quoted at 1.5, the same as the single tier's price, so the cost
        /// question always has a figure to show.
        /// </summary>
        public Task<decimal?> TryQuoteAsync(CalletecCloudJobStartRequest request, CancellationToken cancellationToken = default) => Task.FromResult<decimal?>(1.5m);
        public Task<CalletecCloudJobStartResult> TryStartAsync(CalletecCloudJobStartRequest request, CancellationToken cancellationToken = default)
        {
            // Throwing here, before Started is set, stands for a refused start. The consent test
            // expects this exact message in the toasts and no journal entry.
            if (withdrawn is not null) throw new Calletec.Infrastructure.Consent.RevokedModelException(withdrawn);
            Started = request;
            // Every start yields job id "job-1", which the tests later look for in the journal and
            // in the result file name.
            return Task.FromResult(new CalletecCloudJobStartResult { JobId = "job-1", State = "queued" });
        }
        /// <summary>
        /// Reads report the job as succeeded and awaiting delivery, with a handle of "result-" plus
        /// the job id. For job-1 that gives "result-job-1", so the delivered file is
        /// result-job-1.png.
        /// </summary>
        public Task<CalletecCloudJobStartResult?> TryReadAsync(string jobId, CancellationToken cancellationToken = default) =>
            Task.FromResult<CalletecCloudJobStartResult?>(new() { JobId = jobId, State = "succeeded", AwaitingDelivery = true, ResultHandle = "result-" + jobId });
        public Task<IReadOnlyList<string>?> TryDownloadResultAsync(string jobId, string resultHandle, string destinationDirectory, CancellationToken cancellationToken = default)
        {
            // A null result stands for a picture that never arrived, and the view model is then
            // expected to leave the job uncompleted.
            if (!delivers) return Task.FromResult<IReadOnlyList<string>?>(null);
            // CreateDirectory makes the destination if it is missing and returns it, so the file
            // lands in whatever folder the view model asked for. The first test expects that
            // folder to be scenes/renders.
            var picture = Path.Combine(Directory.CreateDirectory(destinationDirectory).FullName, resultHandle + ".png");
            File.WriteAllBytes(picture, [0x89, 0x50, 0x4E, 0x47]);
            return Task.FromResult<IReadOnlyList<string>?>([picture]);
        }
        public Task<CalletecCloudJobStartResult?> TryCompleteAsync(string jobId, CancellationToken cancellationToken = default)
        {
            // This is the flag the tests read to see whether the view model closed the job after
            // taking its picture.
            Completed = true;
            return Task.FromResult<CalletecCloudJobStartResult?>(new() { JobId = jobId, State = "succeeded" });
        }
        public Task<bool> TryCancelAsync(string jobId, CancellationToken cancellationToken = default) => Task.FromResult(true);

        /// <summary>
        /// There is only one tier, "basic" at 1.5, so the selected tier id below always names a
        /// tier that exists.
        /// </summary>
        public Task<IReadOnlyList<CalletecCloudTier>> GetTiersAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<CalletecCloudTier>>([new("basic", "Basic", 1.5m)]);
        /// <summary>
        /// Opt-in, tier choice, setup mode and session all report a ready, signed-in user with the
        /// basic tier chosen, and the setters and Changed do nothing. This is what lets
        /// AsksForCalletecCloudRender be true without any setup.
        /// </summary>
        public bool IsOptedIn => true;
        public void SetOptedIn(bool optedIn) { }
        public string? SelectedTierId => "basic";
        public void SetLocal() { }
        public void SetTier(string tierId) { }
        public CalletecTrainingSetupMode Mode => CalletecTrainingSetupMode.Both;
        public bool IsSignedIn => true;
        public string? AccountId => "account";
        public void SignOut() { }
        public event EventHandler? Changed { add { } remove { } }

        /// <summary>
        /// Returning the live list lets a test see entries removed by Clear after the job
        /// completes.
        /// </summary>
        public IReadOnlyList<CalletecCloudJournalEntry> InFlight => _journal;
        public void Record(CalletecCloudJournalEntry entry) { Recorded = entry; _journal.Add(entry); }
        public void Clear(string jobId) => _journal.RemoveAll(entry => entry.JobId == jobId);

        /// <summary>
        /// The technical record points at the system temp folder, and its Write returns null, so no
        /// record file is ever produced.
        /// </summary>
        public string FolderPath => Path.GetTempPath();
        public string? Write(string kind, IReadOnlyList<string> lines) => null;
    }

    /// <summary>
    /// Each test gets its own temporary root because xUnit creates a new instance per test, and
    /// Dispose deletes the root recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("scenes-cloud-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes a real checkpoint file under runs/ana-7f3c, then wires the view model with the same
    /// fake for every cloud dependency and with a store and notice box over the root. It also sets
    /// the scene text that the prompt assertions look for.
    /// </summary>
    private (ScenesViewModel Scenes, NoticeBox Box, JsonLinesFinishedSceneStore Store) Screen(Cloud cloud)
    {
        var checkpoint = Path.Combine(_root, "runs", "ana-7f3c", "ana.safetensors");
        Directory.CreateDirectory(Path.GetDirectoryName(checkpoint)!);
        File.WriteAllText(checkpoint, "weights");
        var run = new TrainedRun("ohwx", checkpoint, "Ana", DateTimeOffset.UnixEpoch) { Descriptor = "woman", LikenessKey = "7f3c", LikenessId = "7f3c" };
        var paths = new AppDataPaths(_root);
        var box = new NoticeBox(new InlineUiDispatcher());
        var store = new JsonLinesFinishedSceneStore(paths);
        var scenes = new ScenesViewModel(new InlineUiDispatcher(), new SceneGallery(), finishedScenes: store,
            trainedRuns: new OneRun(run), appDataPaths: paths, notice: box, calletecTierCatalog: cloud, calletecOptIn: cloud,
            trainingSetupChoice: cloud, calletecTierSelection: cloud, calletecJobStarter: cloud, calletecCloudJobs: cloud,
            calletecCloudSession: cloud, technicalRecord: cloud);
        scenes.Scene = "on a beach at dusk";
        return (scenes, box, store);
    }

    private static async Task RenderConfirmingTheCost(ScenesViewModel scenes, NoticeBox box)
    {
        // The render is started without awaiting because it is expected to stop at the cost
        // notice. The box's first Changed event completes this source, and TrySetResult ignores
        // any later events.
        var asked = new TaskCompletionSource();
        box.Changed += (_, _) => asked.TrySetResult();
        var rendering = scenes.RenderCommand.ExecuteAsync(null);
        // The ten-second limit makes a render that never asks about the cost fail the test instead
        // of hanging it.
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Render with Calletec Cloud?", box.Current!.Heading);
        // Go-on is expected to let the paused render carry on, and only after that press can the
        // rendering task be awaited to its end.
        box.Current.GoOnCommand.Execute(null);
        await rendering;
    }

    [Fact]
    public async Task Render_on_Calletec_Cloud_starts_the_job_after_the_cost_and_takes_its_picture_into_the_gallery()
    {
        var cloud = new Cloud(delivers: true);
        var (scenes, box, store) = Screen(cloud);
        Assert.True(scenes.AsksForCalletecCloudRender);

        await RenderConfirmingTheCost(scenes, box);

        // The start must be a render on the basic tier. Its parameters carry the prompt and a
        // 64-character likenessSha256, which is the length of a hex SHA-256, and no checkpoint, so
        // the likeness is named by its hash and not by a local path.
        var started = cloud.Started!;
        Assert.Equal("render", started.Kind);
        Assert.Equal("basic", started.TierId);
        var parameters = started.Input!.Value.GetProperty("parameters");
        Assert.Contains("on a beach at dusk", parameters.GetProperty("prompt").GetString());
        Assert.False(parameters.TryGetProperty("checkpoint", out _));
        Assert.Equal(64, parameters.GetProperty("likenessSha256").GetString()!.Length);
        // The journal entry must name scenes/renders under the root as its destination and carry
        // the likeness name for filing. After delivery the job must be completed and cleared from
        // the journal.
        var renders = Path.Combine(_root, "scenes", "renders");
        Assert.Equal(renders, cloud.Recorded!.Destination);
        Assert.Equal("Ana", cloud.Recorded.Filing!.LikenessName);
        Assert.True(cloud.Completed);
        Assert.Empty(cloud.InFlight);
        // The handle "result-job-1" gives the name of the file the fake wrote. That same path must
        // be the picture in hand and the only path in the store, and the screen must have moved to
        // the pictures step.
        var picture = Path.Combine(renders, "result-job-1.png");
        Assert.Equal(picture, scenes.PictureInHand?.Path);
        Assert.Equal("Ana", scenes.PictureInHand!.LikenessDisplay);
        Assert.Equal([picture], store.Recall().Select(scene => scene.Path));
        Assert.True(scenes.IsPicturesStep);
    }

    [Fact]
    public async Task A_picture_that_does_not_arrive_is_said_and_its_job_stays_in_the_journal_uncompleted()
    {
        var cloud = new Cloud(delivers: false);
        var (scenes, box, store) = Screen(cloud);

        await RenderConfirmingTheCost(scenes, box);

        // With no delivery the view model must show its delivery-failed copy and leave job-1
        // uncompleted in the journal so it can be found later. Nothing may be in hand or in the
        // store, and rendering must have stopped.
        Assert.Contains(scenes.Status.Toasts, toast => toast.Message == ScenesViewModel.CloudRenderDeliveryFailedCopy);
        Assert.False(cloud.Completed);
        Assert.Equal(["job-1"], cloud.InFlight.Select(entry => entry.JobId));
        Assert.Null(scenes.PictureInHand);
        Assert.Empty(store.Recall());
        Assert.False(scenes.IsRendering);
    }

    [Fact]
    public async Task A_render_of_a_likeness_whose_consent_was_withdrawn_is_refused_in_the_consents_words()
    {
        // The fake throws this exact text from TryStartAsync. The toast must repeat it instead of
        // the renderer-lost copy, and no journal entry may exist because the start failed before a
        // job id was known.
        var cloud = new Cloud(delivers: true, withdrawn: "Consent for this likeness was withdrawn.");
        var (scenes, box, _) = Screen(cloud);

        await RenderConfirmingTheCost(scenes, box);

        Assert.Contains(scenes.Status.Toasts, toast => toast.Message == "Consent for this likeness was withdrawn.");
        Assert.DoesNotContain(scenes.Status.Toasts, toast => toast.Message == ScenesViewModel.RendererLostCopy);
        Assert.Null(cloud.Recorded);
    }
}
