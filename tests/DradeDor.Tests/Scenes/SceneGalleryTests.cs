/*
 * Tests how rendered frames are recovered into the Scenes gallery, and how the finished-scene
 * store forgets a scene. RenderedFrameReconciler reads the rendered-frame log next to a store and
 * a set of paths already seen. It is expected to skip frames already known or missing on disk,
 * hold back those the NSFW classifier flags, and admit the rest into both the gallery and the
 * store. It leaves a watermark file so that a later pass does not read the log again. The second
 * test writes the log through RenderJobRunner, so the recovered entry carries its prompt and the
 * matching run's display name.
 */
using System.Text.Json;
using Calletec.Core.Rendering;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Scenes;
using Calletec.Worker;
using Calletec.Worker.Render;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.Scenes;

namespace DradeDor.Tests.Scenes;

public sealed class SceneGalleryTests : IDisposable
{
    /// <summary>
    /// Flags only the file whose name equals the given one and calls every other file clean, so
    /// passing "none" flags nothing.
    /// </summary>
    private sealed class FlagsNamed(string flagged) : IOutputNsfwClassifier
    {
        public Task<NsfwClassification> ClassifyAsync(string imagePath, CancellationToken cancellationToken = default) =>
            Task.FromResult(Path.GetFileName(imagePath) == flagged ? new NsfwClassification(true, 1.0, "test") : NsfwClassification.Clean);
    }

    /// <summary>render.py: one picture in the job's folder, listed in the manifest.</summary>
    private sealed class PaintsOne : IProcessRunner
    {
        /// <summary>
        /// Stands in for the render script. It reads the values that follow --out-dir and
        /// --manifest in the arguments, writes frame.png into the out dir, and writes a manifest
        /// listing that one path.
        /// </summary>
        public Task<ProcessResult> RunAsync(ProcessSpec spec, IProgress<ProgressUpdate>? progress = null, Action<ProcessOutputLine>? onOutput = null, CancellationToken cancellationToken = default)
        {
            string After(string flag) => spec.Arguments[spec.Arguments.ToList().IndexOf(flag) + 1];
            var path = Path.Combine(After("--out-dir"), "frame.png");
            File.WriteAllBytes(path, [0x89, 0x50, 0x4E, 0x47]);
            File.WriteAllText(After("--manifest"), JsonSerializer.Serialize(new[] { new { path } }));
            return Task.FromResult(new ProcessResult(0, false, []));
        }
    }

    /// <summary>
    /// A minimal job context: a new id, a token that never cancels and a Report that discards
    /// progress, which is enough for the runner to run a request in-process.
    /// </summary>
    private sealed class Job(JobRequest request) : IJobContext
    {
        public JobId JobId { get; } = JobId.New();
        public JobRequest Request => request;
        public CancellationToken CancellationToken => CancellationToken.None;
        public JobPause Pause { get; } = new();
        public void Report(JobProgress progress) { }
    }

    /// <summary>
    /// Each test gets its own temporary root, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("scenes-gallery-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes a small file under renders and returns its path, so the reconciler sees a frame that
    /// exists on disk.
    /// </summary>
    private string Picture(string name)
    {
        var folder = Path.Combine(_root, "renders");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, [0x89, 0x50, 0x4E, 0x47]);
        return path;
    }

    /// <summary>
    /// Appends one log line per path straight to the rendered-frame log file, each with the same
    /// prompt and job id. Web defaults give camelCase property names.
    /// </summary>
    private void Rendered(params string[] paths)
    {
        var store = new JsonLinesRenderedFrameStore(new AppDataPaths(_root));
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
        File.AppendAllLines(store.FilePath, paths.Select(path => JsonSerializer.Serialize(
            new RenderedFrameRecord { Path = path, Prompt = "ana person, on a beach", JobId = "job-1", CompletedUtc = DateTimeOffset.UnixEpoch },
            new JsonSerializerOptions(JsonSerializerDefaults.Web))));
    }

    /// <summary>
    /// Every call builds a fresh log store over the same root, so each reconciler sees only what is
    /// on disk, as it would after a restart. No trained runs are passed.
    /// </summary>
    private RenderedFrameReconciler Reconciler(ISceneGallery gallery, IFinishedSceneStore scenes, IOutputNsfwClassifier nsfw) =>
        new(new JsonLinesRenderedFrameStore(new AppDataPaths(_root)), nsfw, gallery, new InlineUiDispatcher(), new AppDataPaths(_root), scenes);

    [Fact]
    public async Task Renders_the_store_never_heard_of_are_recovered_once_and_found_again_after_a_restart()
    {
        var kept = Picture("kept.png");
        var lost = Picture("lost.png");
        var withheld = Picture("withheld.png");
        // gone.png is logged but never written, so it has no file to recover. kept is remembered
        // and passed as already seen, lost is new and not flagged, and withheld is new but
        // flagged.
        Rendered(kept, lost, withheld, Path.Combine(_root, "renders", "gone.png"));
        var scenes = new JsonLinesFinishedSceneStore(new AppDataPaths(_root));
        scenes.Remember(new SceneImage(kept, "ana person", IsFirstScene: false));

        var gallery = new SceneGallery();
        var outcome = await Reconciler(gallery, scenes, new FlagsNamed("withheld.png"))
            .ReconcileAsync(new HashSet<string>([kept], StringComparer.OrdinalIgnoreCase));

        // That gives one admitted and one withheld frame, with only lost reaching the gallery and
        // a watermark file written under scenes.
        Assert.Equal(new ReconcileOutcome(Admitted: 1, Withheld: 1), outcome);
        Assert.Equal([lost], gallery.Images.Select(image => image.Path));
        Assert.True(File.Exists(Path.Combine(_root, "scenes", RenderedFrameReconciler.WatermarkFileName)));

        // After a restart: the store has both pictures, and the watermark keeps the log from
        // being read again.
        var afterRestart = new JsonLinesFinishedSceneStore(new AppDataPaths(_root));
        // A fresh store recalls kept and then lost, so reconciliation appended lost to the store
        // and did not only show it in the gallery.
        Assert.Equal([kept, lost], afterRestart.Recall().Select(scene => scene.Path));
        var again = new SceneGallery();
        // This time the seen set is empty and nothing is flagged, yet the second pass admits
        // nothing: the watermark stops the log from being read again.
        var second = await Reconciler(again, afterRestart, new FlagsNamed("none"))
            .ReconcileAsync(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        Assert.Equal(new ReconcileOutcome(0, 0), second);
        Assert.Empty(again.Images);
    }

    [Fact]
    public async Task A_render_the_worker_finished_unwatched_is_recovered_with_its_prompt_and_likeness_and_a_watched_one_is_not_shown_again()
    {
        // The runner gets the fake process runner in place of the Python script, a catalogue with
        // one base-model profile, and a frame store over the same root that the reconciler reads
        // later.
        var runner = new RenderJobRunner(new PaintsOne(), () => new RenderRunnerOptions
        {
            Models = new BaseModelCatalogue([new Krea2Profile()]),
            InferencePythonExecutable = "/usr/bin/python3",
            RenderScript = "render.py",
            DitPath = "dit",
        }, new GpuLease(), frames: new JsonLinesRenderedFrameStore(new AppDataPaths(_root)));
        var registry = new JobRunnerRegistry(() => [runner]);
        // The registry must return the render runner for the render kind, and run is the delegate
        // the local Render helper calls.
        Assert.True(registry.TryGet(WorkerJobKinds.Render, out var run));
        // Each call renders into its own folder under scenes/renders with the Scenes origin and
        // the same checkpoint path as the trained run given to the reconciler. It returns the
        // frame.png the fake wrote there.
        async Task<string> Render(string folder, string prompt)
        {
            var request = new JobRequest(WorkerJobKinds.Render)
            {
                Parameters = new Dictionary<string, string>
                {
                    [WorkerParameters.Prompt] = prompt,
                    [WorkerParameters.OutDir] = Directory.CreateDirectory(Path.Combine(_root, "scenes", "renders", folder)).FullName,
                    [WorkerParameters.Checkpoint] = "/likeness/ana.safetensors",
                    [WorkerParameters.Origin] = RenderOrigins.Scenes,
                },
            };
            await run(request, new Job(request), CancellationToken.None);
            return Path.Combine(request.Parameters[WorkerParameters.OutDir], "frame.png");
        }
        var watched = await Render("watched", "ana person, in a garden");
        var kept = await Render("kept", "ana person, on a beach");
        // The watched render was taken into the store when the screen saw it end.
        var scenes = new JsonLinesFinishedSceneStore(new AppDataPaths(_root));
        scenes.Remember(new SceneImage(watched, "ana person, in a garden", IsFirstScene: false));

        var gallery = new SceneGallery();
        // The trained run's checkpoint path equals the one sent with each render, and that match
        // is how the recovered scene is expected to get its display name.
        var outcome = await new RenderedFrameReconciler(new JsonLinesRenderedFrameStore(new AppDataPaths(_root)), new FlagsNamed("none"), gallery,
                new InlineUiDispatcher(), new AppDataPaths(_root), scenes, new OneRun(new TrainedRun("ana", "/likeness/ana.safetensors", "Ana", DateTimeOffset.UnixEpoch)))
            .ReconcileAsync(new HashSet<string>([watched], StringComparer.OrdinalIgnoreCase));

        Assert.Equal(new ReconcileOutcome(Admitted: 1, Withheld: 0), outcome);
        var recovered = Assert.Single(gallery.Images);
        // The recovered image keeps its render prompt and the run's display name. The store then
        // lists watched before kept, in the order they were remembered.
        Assert.Equal((kept, "ana person, on a beach", "Ana"), (recovered.Path, recovered.Prompt, recovered.LikenessDisplay));
        Assert.Equal([watched, kept], new JsonLinesFinishedSceneStore(new AppDataPaths(_root)).Recall().Select(scene => scene.Path));
    }

    [Fact]
    public void A_forgotten_scene_leaves_the_store_and_an_unknown_one_says_so()
    {
        var scenes = new JsonLinesFinishedSceneStore(new AppDataPaths(_root));
        var one = Picture("one.png");
        var two = Picture("two.png");
        scenes.Remember(new SceneImage(one, "p", false, LikenessDisplay: "Ana", FaceCount: 1));
        scenes.Remember(new SceneImage(two, "p", false));

        // Forgetting the same path a second time reports NotRemembered. A fresh store over the
        // same folder recalls only two, which shows the forget was written to disk.
        Assert.Equal(SceneForgetResult.Forgotten, scenes.ForgetScene(one));
        Assert.Equal(SceneForgetResult.NotRemembered, scenes.ForgetScene(one));
        var left = Assert.Single(new JsonLinesFinishedSceneStore(new AppDataPaths(_root)).Recall());
        Assert.Equal(two, left.Path);
    }
}
