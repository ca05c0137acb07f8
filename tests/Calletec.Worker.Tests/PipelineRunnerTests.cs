/*
 * Runs each dataset job kind through the runners that DatasetPipelineRunners registers. A
 * ScriptedProcessRunner takes the place of the Python child; its answer inspects the ProcessSpec
 * and writes the files the script would. The Runner helper creates a backend folder of empty
 * scripts, wires a runtime that resolves to python3 and that folder, and registers every runner
 * into a fresh registry. It returns the runner for the requested kind along with the scripted
 * runner, so the recorded specs can be checked. Each test then asserts on the reports a
 * RecordingContext collected, mostly the last one, which carries the summary.
 */
using System.Text.Json;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Worker.Tests;

/// <summary>The dataset jobs (analyze, caption, prep, curate, frames) through DatasetPipelineRunners.</summary>
public sealed class PipelineRunnerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-pipeline-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A runtime whose interpreter is this machine's python3 and whose scripts are the backend folder.</summary>
    private sealed class BackendRuntime(string scripts) : IPythonRuntime
    {
        /// <summary>
        /// Resolution ignores which component is asked for and returns python3, an empty
        /// environment dictionary and the given folder, with IsDevMode true. The other operations
        /// throw because these tests never provision, verify or repair.
        /// </summary>
        public ResolvedEnvironment Resolve(RuntimeComponent component)
            => new(component, "python3", scripts, new Dictionary<string, string>(), IsDevMode: true, scripts);

        public Task<ProvisionResult> ProvisionAsync(RuntimeComponent component, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<VerifyResult> VerifyAsync(RuntimeComponent component, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<ProvisionResult> RepairAsync(RuntimeComponent component, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private (JobRunner Run, ScriptedProcessRunner Processes) Runner(string kind, Func<ProcessSpec, IProgress<ProgressUpdate>?, ProcessResult> answer)
    {
        // The scripts are created empty. No interpreter ever runs them, because the scripted
        // runner answers every spec.
        var backend = Path.Combine(_dir, "backend");
        Directory.CreateDirectory(backend);
        foreach (var script in new[] { "analyze_image.py", "prep_dataset.py", "curate.py", "extract_frames.py" })
            File.WriteAllText(Path.Combine(backend, script), "");
        var processes = new ScriptedProcessRunner(answer);
        var runners = new DatasetPipelineRunners(processes, new BackendRuntime(backend),
            new PipelineOptions { BackendDirectory = backend, FaceEmbedderModelPath = Path.Combine(_dir, "sface.onnx") });
        var registry = new JobRunnerRegistry();
        runners.RegisterInto(registry);
        // Registration must have produced a runner for the kind, or the test fails here.
        Assert.True(registry.TryGet(kind, out var run));
        return (run, processes);
    }

    /// <summary>
    /// Exit code 0, no second flag and no output lines: the answer for a script that succeeded.
    /// </summary>
    private static ProcessResult Clean => new(0, false, []);

    private string Photograph(string name)
    {
        var path = Path.Combine(_dir, "photos", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The content is never decoded, because only the path matters to the scripted answers.
        File.WriteAllBytes(path, [1, 2, 3]);
        return path;
    }

    [Fact]
    public async Task Analyze_evaluates_what_the_script_read_and_caption_writes_a_sidecar_for_each_readable_photograph()
    {
        var a = Photograph("a.jpg");
        var b = Photograph("b.jpg");
        var document = Path.Combine(_dir, "analysis.json");
        var (analyze, processes) = Runner("analyze", (spec, progress) =>
        {
            // The runner hands the photographs over in the file named after --list-file. The
            // answer reads that file back to check that a is on it.
            Assert.Contains(a, File.ReadAllLines(ScriptedProcessRunner.ValueAfter(spec, "--list-file")));
            // Reporting 1 of 2 here is what becomes the "Photograph 1 of 2." message asserted
            // below.
            progress?.Report(new ProgressUpdate(1, 2, a));
            ImageAnalysis[] read =
            [
                new() { Path = a, Ok = true, Width = 1024, Height = 1024, ShortSide = 1024, Megapixels = 1.05, Aspect = 1, Sharpness = 300, FaceCount = 1, FaceW = 300, FaceH = 300, FaceX = 350, FaceY = 300, MeanLuminance = 120 },
                new() { Path = b, Ok = false, Error = "unreadable" },
            ];
            // The results are written to the --out path as JSON using the shared CalletecJson
            // options, so the runner can read them back as ImageAnalysis records.
            File.WriteAllText(ScriptedProcessRunner.ValueAfter(spec, "--out"), JsonSerializer.Serialize(read, CalletecJson.Options));
            return Clean;
        });
        var request = new JobRequest("analyze")
        {
            Parameters = new Dictionary<string, string>
            {
                ["out"] = document, ["subject"] = "Woman", ["trainingResolution"] = "1024", ["paths"] = a + "\n" + b,
            },
        };
        var context = new RecordingContext(request);

        await analyze(request, context, CancellationToken.None);

        // Exactly one process starts, and its first argument is the analyze script path.
        Assert.EndsWith("analyze_image.py", processes.Specs.Single().Arguments[0], StringComparison.Ordinal);
        Assert.Contains(context.Reports, report => report.Message == "Photograph 1 of 2.");
        Assert.StartsWith("Analyzed 2 photographs: ", context.Reports[^1].Message, StringComparison.Ordinal);
        Assert.True(File.Exists(document));

        // Caption must work from the analysis document alone, so any process start throws.
        var (caption, _) = Runner("caption", (_, _) => throw new InvalidOperationException("caption starts no process"));
        var captionRequest = new JobRequest("caption")
        {
            Parameters = new Dictionary<string, string> { ["analysisIn"] = document, ["trigger"] = "ohwx", ["descriptor"] = "woman" },
        };
        var captioned = new RecordingContext(captionRequest);
        await caption(captionRequest, captioned, CancellationToken.None);

        // Only the readable photograph a gets a .txt sidecar beside it, beginning with the
        // trigger. Photograph b was marked Ok = false and gets none, which is why the final count
        // is 1.
        Assert.StartsWith("ohwx", File.ReadAllText(Path.ChangeExtension(a, ".txt")), StringComparison.Ordinal);
        Assert.False(File.Exists(Path.ChangeExtension(b, ".txt")));
        Assert.Equal("Wrote the caption for 1 photograph.", captioned.Reports[^1].Message);
    }

    [Fact]
    public async Task Prep_hands_the_photographs_over_in_a_list_file_and_counts_what_the_map_names()
    {
        var a = Photograph("a.jpg");
        var b = Photograph("b.jpg");
        var map = Path.Combine(_dir, "map.json");
        string? listed = null;
        var (prep, _) = Runner("prep", (spec, _) =>
        {
            // The list file is captured so the fixes parameter can be looked for in it after the
            // run.
            listed = File.ReadAllText(ScriptedProcessRunner.ValueAfter(spec, "--in-list"));
            Assert.Equal("1024", ScriptedProcessRunner.ValueAfter(spec, "--expect-size"));
            // The map keys each input to its output. Backslashes become forward slashes so that
            // Windows paths don't act as escapes inside the JSON strings.
            File.WriteAllText(ScriptedProcessRunner.ValueAfter(spec, "--map-out"), $$"""{"{{a}}": "out/a.png", "{{b}}": "out/b.png"}""".Replace("\\", "/"));
            return Clean;
        });
        var request = new JobRequest("prep")
        {
            Parameters = new Dictionary<string, string>
            {
                ["outDir"] = Path.Combine(_dir, "prepped"), ["out"] = map, ["paths"] = a + "\n" + b, ["fixes"] = "rotate, sharpen", ["expectedSize"] = "1024",
            },
        };
        var context = new RecordingContext(request);

        await prep(request, context, CancellationToken.None);

        // The fixes, given as "rotate, sharpen", travel inside the list file.
        Assert.Contains("sharpen", listed, StringComparison.Ordinal);
        // The count of 2 comes from the two entries the scripted answer put in the map.
        Assert.Equal("Prepared 2 photographs.", context.Reports[^1].Message);
    }

    [Fact]
    public async Task Curate_reports_what_it_kept_and_set_aside_and_a_failed_run_says_so_in_the_owners_words()
    {
        var a = Photograph("a.jpg");
        var fail = false;
        var (curate, _) = Runner("curate", (spec, _) =>
        {
            // The target parameter reaches the script unchanged as --target.
            Assert.Equal("12", ScriptedProcessRunner.ValueAfter(spec, "--target"));
            if (fail)
                return new ProcessResult(1, false, [new ProcessOutputLine(OutputChannel.StandardError, "Traceback: boom")]);
            // Three kept and one dropped give the summary asserted below.
            File.WriteAllText(ScriptedProcessRunner.ValueAfter(spec, "--out"), """{"keep": ["a", "b", "c"], "drop": ["d"]}""");
            return Clean;
        });
        var request = new JobRequest("curate")
        {
            Parameters = new Dictionary<string, string> { ["out"] = Path.Combine(_dir, "curate.json"), ["folder"] = Path.GetDirectoryName(a)!, ["target"] = "12" },
        };
        var context = new RecordingContext(request);

        await curate(request, context, CancellationToken.None);
        Assert.Equal("Kept 3 photographs and set aside 1.", context.Reports[^1].Message);

        fail = true;
        // A nonzero exit with a traceback on stderr must surface as an exception whose message
        // contains wording meant for the owner.
        var failure = await Assert.ThrowsAnyAsync<Exception>(() => curate(request, new RecordingContext(request), CancellationToken.None));
        Assert.Contains("could not finish choosing your photographs", failure.Message, StringComparison.Ordinal);
    }

    [Fact]
    public async Task Frames_from_a_video_report_the_frames_kept_and_who_was_left_out()
    {
        var video = Photograph("clip.mp4");
        var (frames, _) = Runner("frames", (spec, _) =>
        {
            Assert.Equal(video, ScriptedProcessRunner.ValueAfter(spec, "--video"));
            // The anonymous object is shaped like the result the frames runner reads: the kept
            // frames plus a leftOut tally by reason.
            var result = new
            {
                source = video, kind = "video", sampled = 20, people = 2, cap = 30,
                kept = new[] { new { path = Path.Combine(_dir, "f1.png"), source = video, timeMs = 1000, frame = "f1" }, new { path = Path.Combine(_dir, "f2.png"), source = video, timeMs = 2000, frame = "f2" } },
                leftOut = new { noFace = 10, soft = 3, nearCopy = 2, unidentified = 0, otherPeople = 3, overCap = 0 },
            };
            File.WriteAllText(ScriptedProcessRunner.ValueAfter(spec, "--out"), JsonSerializer.Serialize(result));
            return Clean;
        });
        var request = new JobRequest("frames")
        {
            Parameters = new Dictionary<string, string> { ["video"] = video, ["outDir"] = Path.Combine(_dir, "frames"), ["out"] = Path.Combine(_dir, "frames.json") },
        };
        var context = new RecordingContext(request);

        await frames(request, context, CancellationToken.None);

        Assert.Contains("Kept 2 frames", context.Reports[^1].Message, StringComparison.Ordinal);
        // The otherPeople count of 3 is the one worded as frames of other people.
        Assert.Contains("Left out 3 frames of other people.", context.Reports[^1].Message, StringComparison.Ordinal);
    }
}
