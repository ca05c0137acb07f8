/*
 * Tests the render and sitting runners against a scripted child that imitates the render script.
 * For each folder named by --out-dir or listed in --out-dir-file, the child writes one
 * frame1_<seed>.png and reports progress. On success it also writes a manifest of path and seed.
 * Each test runs a runner through a JobRunnerRegistry with a RecordingContext, then checks the
 * child's arguments, the files and plan records left behind, and the last report. Further cases
 * cover mismatched prompt folders, an out-of-memory failure, unparsable dials and resuming a
 * sitting plan.
 */
using System.Text.Json;
using Calletec.Core.Rendering;
using Calletec.Core.Rendering.Sittings;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Render;
using Calletec.Worker.Sittings;

namespace Calletec.Worker.Tests;

public sealed class RenderRunnerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-render-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The runners take this method as a factory. The overrides on Settings are where the render
    /// test's --guidance-scale 3.5 and --negative blurry come from.
    /// </summary>
    private static RenderRunnerOptions Options() => new()
    {
        Models = new BaseModelCatalogue([new Krea2Profile()]),
        InferencePythonExecutable = "/usr/bin/python3",
        RenderScript = "/opt/inference/render.py",
        DitPath = "/m/dit",
        VaePath = "/m/vae",
        TextEncoderPath = "/m/te",
        BlocksToSwap = 6,
        Settings = new RenderSettings().WithOverrides("3.5", "blurry", "CALLETEC_RENDER_GUIDANCE"),
    };

    /// <summary>A render child that writes one picture per prompt folder and lists it in the manifest.</summary>
    private static ScriptedProcessRunner Child(int exit = 0, string stderr = "") => new((spec, progress) =>
    {
        var manifest = new List<object>();
        // The seed is read from the child's own arguments, so the file name and the manifest
        // record exactly the seed the runner sent.
        var seed = long.Parse(ScriptedProcessRunner.ValueAfter(spec, "--seed"));
        // A single folder arrives as --out-dir. Several folders arrive as a file with one folder
        // per line.
        var dirs = spec.Arguments.Contains("--out-dir")
            ? [ScriptedProcessRunner.ValueAfter(spec, "--out-dir")]
            : File.ReadAllLines(ScriptedProcessRunner.ValueAfter(spec, "--out-dir-file"));
        foreach (var dir in dirs)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"frame1_{seed}.png");
            File.WriteAllText(path, "png");
            manifest.Add(new { path, seed });
            progress?.Report(new ProgressUpdate(manifest.Count, dirs.Length, dir));
        }

        // With a nonzero exit the pictures are still on disk but no manifest is written. The
        // failure test expects the owner message built with 0.
        if (exit == 0)
            File.WriteAllText(ScriptedProcessRunner.ValueAfter(spec, "--manifest"), JsonSerializer.Serialize(manifest));
        // The stderr text is the only sign of running out of memory that the failure test gives
        // the runner.
        return new ProcessResult(exit, false, [new ProcessOutputLine(OutputChannel.StandardError, stderr)]);
    });

    private sealed class CountingFaces(int faces) : IDuplicateFaceCheck
    {
        /// <summary>
        /// Every frame gets the same verdict: more than one face is a Hit, and anything else is
        /// Allowed.
        /// </summary>
        public Task<IReadOnlyList<DuplicateFaceOutcome>> InspectAsync(IReadOnlyList<string> framePaths, int attempt, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<DuplicateFaceOutcome>>(framePaths.Select(path =>
                new DuplicateFaceOutcome(path, faces > 1, faces > 1 ? DuplicateFaceVerdict.Hit : DuplicateFaceVerdict.Allowed, null, 0.3, faces, attempt, null)).ToArray());
    }

    private static async Task<RecordingContext> RunAsync(IJobRunnerSource source, string kind, Dictionary<string, string> parameters)
    {
        // The registry is built from the single source, so TryGet fails the test if that source
        // does not serve the kind.
        var registry = new JobRunnerRegistry(() => [source]);
        Assert.True(registry.TryGet(kind, out var run));
        var request = new JobRequest(kind) { Parameters = parameters };
        var context = new RecordingContext(request);
        await run(request, context, CancellationToken.None);
        return context;
    }

    [Fact]
    public async Task A_render_draws_the_prompt_seals_the_picture_and_asks_the_owner_to_look_at_a_doubled_face()
    {
        var child = Child();
        var sealedPaths = new List<(string Path, bool Mark)>();
        // The sealing callback only records each path together with its mark flag.
        var runner = new RenderJobRunner(child, Options, new GpuLease(), null, CudaDevicePresence.Known(CudaDeviceAnswer.Present),
            new CountingFaces(2), (_, path, _, mark, _) => { sealedPaths.Add((path, mark)); return Task.CompletedTask; });
        var outDir = Path.Combine(_dir, "out");

        var context = await RunAsync(runner, WorkerJobKinds.Render, new()
        {
            [WorkerParameters.Prompt] = "ohwx ada on a beach",
            [WorkerParameters.OutDir] = outDir,
            // A seed as the passage derives it: the unsigned 32-bit range.
            [WorkerParameters.Seed] = "3565972568",
            [WorkerParameters.Checkpoint] = "/likeness/ada.safetensors",
            [WorkerParameters.LoraMultiplier] = "0.8",
            [WorkerParameters.MarkOutput] = "true",
        });

        var spec = Assert.Single(child.Specs);
        Assert.Equal("/opt/inference/render.py", spec.Arguments[0]);
        Assert.Equal("ohwx ada on a beach", ScriptedProcessRunner.ValueAfter(spec, "--prompt"));
        Assert.Equal("0.8", ScriptedProcessRunner.ValueAfter(spec, "--lora-multiplier"));
        Assert.Equal("3.5", ScriptedProcessRunner.ValueAfter(spec, "--guidance-scale"));
        Assert.Equal("blurry", ScriptedProcessRunner.ValueAfter(spec, "--negative"));
        Assert.Equal("6", ScriptedProcessRunner.ValueAfter(spec, "--blocks-to-swap"));
        // The picture name follows the scripted child's frame1_<seed> pattern, with the seed
        // passed through unchanged.
        var picture = Path.Combine(outDir, "frame1_3565972568.png");
        // One sealed picture, marked because MarkOutput was "true".
        Assert.Equal([(picture, true)], sealedPaths);
        var done = context.Reports[^1];
        Assert.True(done.Done);
        Assert.Equal([picture], done.Checkpoints);
        // CountingFaces(2) makes every frame a duplicate-face Hit. The final report therefore asks
        // for an owner check and carries the owner notice badge.
        Assert.True(done.NeedsOwnerCheck);
        Assert.Equal(DuplicateFacePolicy.OwnerNotice, done.MarkBadge);
    }

    [Fact]
    public async Task A_render_of_several_prompts_needs_a_folder_for_each()
    {
        var runner = new RenderJobRunner(Child(), Options, new GpuLease());
        // OutDirs holds one path while Prompts holds two lines, so the counts disagree.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(runner, WorkerJobKinds.Render, new()
        {
            [WorkerParameters.Prompts] = "one\ntwo",
            [WorkerParameters.OutDirs] = Path.Combine(_dir, "a"),
        }));
        Assert.Contains("one folder for each prompt", e.Message);
    }

    [Fact]
    public async Task A_render_that_ran_out_of_memory_says_so_and_what_was_saved()
    {
        var runner = new RenderJobRunner(Child(exit: 1, stderr: "torch.OutOfMemoryError: CUDA out of memory"), Options, new GpuLease());
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(runner, WorkerJobKinds.Render, new()
        {
            [WorkerParameters.Prompt] = "p",
            [WorkerParameters.OutDir] = Path.Combine(_dir, "o"),
        }));
        // The message must equal what OwnerFailure builds for a render with 0 and the
        // out-of-memory cause.
        Assert.Equal(WorkerRunnerCommon.OwnerFailure("render", 0, ChildFailureCause.OutOfMemory), e.Message);
    }

    [Theory]
    [InlineData(WorkerParameters.Steps, "eight")]
    [InlineData(WorkerParameters.GuidanceScale, "NaN")]
    public void A_dial_that_is_not_a_number_is_refused(string key, string value)
        => Assert.Throws<InvalidOperationException>(() => RenderJobRunner.KnobsFor(
            new JobRequest(WorkerJobKinds.Render) { Parameters = new Dictionary<string, string> { [key] = value } }, Options(), ""));

    [Fact]
    public async Task A_sitting_draws_the_scenes_it_has_no_outcome_for_and_records_each_in_its_plan()
    {
        var plan = Path.Combine(_dir, "sitting.jsonl");
        var outDir = Path.Combine(_dir, "sitting");
        // Scene 0 already has a Made outcome and scene 1 has none, so only scene one should be
        // drawn.
        SittingPlanRecord[] records =
        [
            new() { Kind = SittingRecordKind.Header, SittingId = "s1", CheckpointPath = "/likeness/ada.safetensors", OutputDirectory = outDir, Steps = 6 },
            new() { Kind = SittingRecordKind.Brief, Index = 0, Prompt = "scene zero", Seed = 10, Width = 768, Height = 1024 },
            new() { Kind = SittingRecordKind.Brief, Index = 1, Prompt = "scene one", Seed = 11 },
            new() { Kind = SittingRecordKind.Outcome, Index = 0, State = SceneOutcomeState.Made, OutputPath = "/old.png" },
        ];
        // Each record is one JSON line written with the runner's own PlanJson options, the format
        // that ReadPlan reads back.
        File.WriteAllLines(plan, records.Select(r => JsonSerializer.Serialize(r, SittingsRunJobRunner.PlanJson)));
        var child = Child();
        var runner = new SittingsRunJobRunner(child, Options, new GpuLease());

        var context = await RunAsync(runner, SittingsJobKinds.Run, new() { [WorkerParameters.PlanPath] = plan });

        var spec = Assert.Single(child.Specs);
        Assert.Equal("scene one", ScriptedProcessRunner.ValueAfter(spec, "--prompt"));
        // Steps come from the header record, because neither brief sets them.
        Assert.Equal("6", ScriptedProcessRunner.ValueAfter(spec, "--steps"));
        var after = SittingsRunJobRunner.ReadPlan(plan);
        var outcome = after.Last(r => r.Kind == SittingRecordKind.Outcome);
        // The new outcome names scene 1 as Made with the brief's seed 11 drawn. Its path is the
        // child's frame1_11.png in the header's output folder.
        Assert.Equal((1, SceneOutcomeState.Made, 11L), (outcome.Index!.Value, outcome.State!.Value, outcome.DrawnSeed!.Value));
        Assert.Equal(Path.Combine(outDir, "frame1_11.png"), outcome.OutputPath);
        // With every brief now having an outcome, the plan ends with a CountReached stop and
        // Remaining is empty.
        Assert.Equal(SittingStopReason.CountReached, after[^1].StopReason);
        Assert.Empty(SittingsRunJobRunner.Remaining(after));
        Assert.True(context.Reports[^1].Done);
    }
}
