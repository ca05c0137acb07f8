/*
 * Drives local Scenes renders through fakes of the worker launcher and the job service. OneRun
 * supplies the single trained run that every Scenes test class uses. Worker records the request it
 * is asked to begin and returns a fixed job id. Jobs streams one progress step and then whatever
 * its callback builds, and the callback writes the picture into the out dir the worker was asked
 * for, so the picture exists only after the request is made. The tests check the parameters sent,
 * the graded copy shown for a look, and a content-filtered scene refused before any request.
 */
using Calletec.Core.Rendering;
using System.Runtime.CompilerServices;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Policy;
using Calletec.Worker.Client;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.Scenes;

namespace DradeDor.Tests.Scenes;

/// <summary>The trained runs the Scenes tests hand in: one run.</summary>
internal sealed class OneRun(TrainedRun run) : ITrainedRuns
{
    /// <summary>
    /// The collection expression builds a new one-element list on each read, and Changed ignores
    /// handlers, so the list never changes.
    /// </summary>
    public IReadOnlyList<TrainedRun> Runs => [run];
    public event EventHandler Changed { add { } remove { } }
}

public sealed class SceneRenderTests : IDisposable
{
    /// <summary>
    /// Both overloads go through the first one, so Asked holds the request whichever overload the
    /// view model calls. Reattaching is not expected in these tests and throws.
    /// </summary>
    private sealed class Worker(JobId id) : IWorkerLaunchOrAttach
    {
        public JobRequest? Asked { get; private set; }
        public Task<JobId> BeginPassageAsync(JobRequest request, CancellationToken cancellationToken) { Asked = request; return Task.FromResult(id); }
        public Task<JobId> BeginPassageAsync(JobRequest request, IProgress<JobProgress>? shipping, CancellationToken cancellationToken) => BeginPassageAsync(request, cancellationToken);
        public Task<ReAttachResult> ClassifyAsync(JobId job, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private sealed class Jobs(Func<JobProgress> last) : IJobService
    {
        public JobId Submit(JobSubmission submission) => throw new NotSupportedException();
        public JobSnapshot GetStatus(JobId id) => throw new NotSupportedException();
        public IReadOnlyList<JobSnapshot> List() => [];
        public bool Cancel(JobId id) => true;
        public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(false);
        /// <summary>
        /// Task.Yield makes the stream asynchronous before its first item. Step 1 of 8 comes next,
        /// and only after that is last() called and its value yielded.
        /// </summary>
        public async IAsyncEnumerable<JobProgress> WatchProgress(JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await Task.Yield();
            yield return new JobProgress { Phase = "render", Step = 1, TotalSteps = 8 };
            yield return last();
        }
    }

    /// <summary>
    /// Grades by copying each source to the look's graded path and reporting every copy as graded,
    /// so the graded file exists with the same bytes as the source.
    /// </summary>
    private sealed class CopyingGrader : ISceneGrader
    {
        public bool IsAvailable => true;
        public Task<IReadOnlyList<SceneGradeResult>> GradeAsync(IReadOnlyList<string> sourcePaths, SceneLook look, CancellationToken cancellationToken = default)
        {
            foreach (var source in sourcePaths) File.Copy(source, look.GradedPath(source));
            return Task.FromResult<IReadOnlyList<SceneGradeResult>>([.. sourcePaths.Select(source => new SceneGradeResult(source, look.GradedPath(source), true, null!))]);
        }
    }

    private readonly string _root = Directory.CreateTempSubdirectory("scenes-render-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A trained run of "Ana" whose checkpoint lies under the test's folder.</summary>
    private TrainedRun TrainedAna()
    {
        // The checkpoint must exist as a file under runs/ana-7f3c. Callers add the descriptor and
        // model keys with a with expression when they need them.
        var checkpoint = Path.Combine(_root, "runs", "ana-7f3c", "ana.safetensors");
        Directory.CreateDirectory(Path.GetDirectoryName(checkpoint)!);
        File.WriteAllText(checkpoint, "weights");
        return new TrainedRun("ohwx", checkpoint, "Ana", DateTimeOffset.UnixEpoch) { LikenessKey = "7f3c", LikenessId = "7f3c" };
    }

    [Fact]
    public async Task Render_sends_the_frame_and_the_likeness_to_the_worker_and_keeps_the_picture()
    {
        // The with expression copies the run and adds the descriptor and model keys, leaving the
        // checkpoint path unchanged.
        var run = TrainedAna() with { Descriptor = "woman", BaseModelKey = "base", ModelRecipeKey = "recipe" };
        var checkpoint = run.CheckpointPath;
        var paths = new AppDataPaths(_root);
        var store = new JsonLinesFinishedSceneStore(paths);
        var worker = new Worker(new JobId(Guid.NewGuid()));
        string? picture = null;
        // This callback runs when Jobs yields its last progress, by which time the worker has been
        // asked, so the out dir is known. It reports the job done, with the written picture as its
        // only checkpoint.
        var jobs = new Jobs(() =>
        {
            picture = Path.Combine(worker.Asked!.Parameters["outDir"], "scene-1.png");
            File.WriteAllBytes(picture, [0x89, 0x50, 0x4E, 0x47]);
            return new JobProgress { Done = true, Checkpoints = [picture] };
        });
        var scenes = new ScenesViewModel(new InlineUiDispatcher(), new SceneGallery(), worker: worker, jobs: jobs,
            finishedScenes: store, trainedRuns: new OneRun(run), appDataPaths: paths);
        // Portrait should give 832 by 1248, a 2:3 frame on 16-pixel edges with about 1.04 million
        // pixels. The prompt must hold the trigger word and the scene text, and the seed must
        // parse as an integer.
        scenes.Shape = SceneShapeOption.All.First(shape => shape.Name == "Portrait");
        scenes.Scene = "on a beach at dusk";

        await scenes.RenderCommand.ExecuteAsync(null);

        var asked = worker.Asked!;
        Assert.Equal("render", asked.Kind);
        Assert.Equal(checkpoint, asked.Parameters["checkpoint"]);
        Assert.Contains("ohwx", asked.Parameters["prompt"]);
        Assert.Contains("on a beach at dusk", asked.Parameters["prompt"]);
        Assert.Equal("832", asked.Parameters["width"]);
        Assert.Equal("1248", asked.Parameters["height"]);
        Assert.True(int.TryParse(asked.Parameters["seed"], out _));
        // The rendered picture must be in hand and remembered in the store, and the screen must
        // have moved to the pictures step.
        Assert.Equal(picture, scenes.PictureInHand?.Path);
        Assert.Equal([picture], store.Recall().Select(scene => scene.Path));
        Assert.True(scenes.IsPicturesStep);
    }

    [Fact]
    public async Task A_look_puts_the_graded_copy_in_hand_so_the_well_and_the_export_read_it()
    {
        var run = TrainedAna();
        var worker = new Worker(new JobId(Guid.NewGuid()));
        var jobs = new Jobs(() =>
        {
            var picture = Path.Combine(worker.Asked!.Parameters["outDir"], "scene-1.png");
            File.WriteAllBytes(picture, [0x89, 0x50, 0x4E, 0x47]);
            return new JobProgress { Done = true, Checkpoints = [picture] };
        });
        // No store is passed here, because the test only follows the picture in hand.
        var scenes = new ScenesViewModel(new InlineUiDispatcher(), new SceneGallery(), worker: worker, jobs: jobs,
            trainedRuns: new OneRun(run), appDataPaths: new AppDataPaths(_root), grader: new CopyingGrader());
        await scenes.RenderCommand.ExecuteAsync(null);
        var original = scenes.PictureInHand!.Path;

        // Choosing the first graded look must make DisplayPath point at the graded copy while Path
        // stays the original file. Choosing None must point DisplayPath back at the original.
        scenes.Look = SceneLook.Graded[0];

        Assert.Equal(SceneLook.Graded[0].GradedPath(original), scenes.PictureInHand!.DisplayPath);
        scenes.Look = SceneLook.None;
        Assert.Equal(original, scenes.PictureInHand!.DisplayPath);
    }

    [Fact]
    public async Task A_refused_scene_says_why_on_the_Pictures_step_and_renders_nothing()
    {
        var run = TrainedAna();
        var worker = new Worker(new JobId(Guid.NewGuid()));
        // Jobs would report done at once, but the term filter is expected to refuse this scene
        // text before the worker is asked anything.
        var scenes = new ScenesViewModel(new InlineUiDispatcher(), new SceneGallery(), worker: worker, jobs: new Jobs(() => new JobProgress { Done = true }),
            trainedRuns: new OneRun(run), appDataPaths: new AppDataPaths(_root), contentFilter: new TermContentFilter());
        scenes.Scene = "Waiting at a bus stop as a teen";
        var announced = new List<string?>();
        // Property names are collected so the test can check that RefusalReason was announced,
        // which bound views need in order to show the new text.
        scenes.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        await scenes.RenderCommand.ExecuteAsync(null);

        // The refusal must land on the pictures step with its reason shown, and the worker must
        // never receive a request.
        Assert.Null(worker.Asked);
        Assert.True(scenes.IsPicturesStep);
        Assert.True(scenes.ShowsRefusal);
        Assert.Equal("That scene can't be made here. Calletec keeps to adult, non-explicit images.", scenes.RefusalReason);
        Assert.Contains(nameof(ScenesViewModel.RefusalReason), announced);
    }
}
