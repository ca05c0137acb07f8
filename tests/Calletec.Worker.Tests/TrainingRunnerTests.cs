/*
 * Tests the training pipeline runner: planning a dataset from a project document, running the
 * latent cache, text-encoder cache and training phases as child processes, building the training
 * command, classing failed phases, and refusing before any child starts when no CUDA device exists
 * or the work folder holds the photographs. ScriptedProcessRunner records each command spec and
 * returns a scripted result.
 */
using Calletec.Core.Project;
using Calletec.Core.Training;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Render;
using Calletec.Worker.Training;

namespace Calletec.Worker.Tests;

public sealed class TrainingRunnerTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per test instance holds photos, the work folder and the project
    /// document; Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-train-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Settings every test shares; AccelerateExecutable is null unless given, and CudaDevice 1
    /// later shows as CUDA_VISIBLE_DEVICES.
    /// </summary>
    private TrainingRunnerOptions Options(string? accelerate = null) => new()
    {
        Models = new BaseModelCatalogue([new Krea2Profile()]),
        TrainingPythonExecutable = "/usr/bin/python3",
        AccelerateExecutable = accelerate,
        MusubiRoot = "/opt/trainer",
        RawModelPath = "/m/dit",
        VaePath = "/m/vae",
        TextEncoderPath = "/m/te",
        CudaDevice = 1,
    };

    /// <summary>
    /// Writes each photograph as three bytes under photos, adds a same-named .txt caption when one
    /// is given, and saves a project whose work folder is work under the test folder, returning the
    /// document's path.
    /// </summary>
    private string Project(params (string Name, bool Include, string? Caption)[] photographs)
    {
        var images = new List<ImageEvaluation>();
        foreach (var (name, include, caption) in photographs)
        {
            var path = Path.Combine(_dir, "photos", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, [1, 2, 3]);
            if (caption is not null)
                File.WriteAllText(Path.ChangeExtension(path, ".txt"), caption);
            images.Add(new ImageEvaluation { Path = path, Include = include });
        }

        var project = new LikenessProject { Name = "Ada", Trigger = "ohwx ada", Images = images, WorkDir = Path.Combine(_dir, "work") };
        var document = Path.Combine(_dir, "project.calletec.json");
        File.WriteAllText(document, project.ToJson());
        return document;
    }

    [Fact]
    public async Task A_run_caches_latents_and_the_text_encoder_then_trains_and_reports_the_versions_it_saved()
    {
        // a.jpg is included with a caption, b.jpg is left out, and c.png is included with no
        // caption.
        var document = Project(("a.jpg", true, "ohwx ada smiling"), ("b.jpg", false, null), ("c.png", true, null));
        // Only the train script is scripted to write output: a checkpoint with the -000001 suffix,
        // a final checkpoint, a progress update and a step line; the cache scripts just succeed.
        var runner = new ScriptedProcessRunner((spec, progress) =>
        {
            if (spec.Arguments[0].EndsWith("krea2_train_network.py", StringComparison.Ordinal))
            {
                var output = ScriptedProcessRunner.ValueAfter(spec, "--output_dir");
                var name = ScriptedProcessRunner.ValueAfter(spec, "--output_name");
                File.WriteAllText(Path.Combine(output, name + "-000001.safetensors"), "v1");
                File.WriteAllText(Path.Combine(output, name + ".safetensors"), "final");
                progress?.Report(new ProgressUpdate(4, 8, "a.jpg"));
                return new ProcessResult(0, false, [new ProcessOutputLine(OutputChannel.StandardOutput, "steps: 4/8 epoch 1/2 avr_loss=0.12500")]);
            }

            return new ProcessResult(0, false, []);
        });
        // The device answer is known to be present, so the CUDA gate lets the run through.
        var registry = new JobRunnerRegistry(() => [new TrainingPipelineRunner(runner, () => Options(), new GpuLease(), CudaDevicePresence.Known(CudaDeviceAnswer.Present))]);
        // The run stamp joins the trigger in checkpoint names: trigger ohwx ada with stamp r1
        // becomes ohwx-ada-r1.
        var request = new JobRequest(TrainingJobKinds.Train) { Parameters = new Dictionary<string, string> { [TrainingParameters.Project] = document, [TrainingParameters.RunStamp] = "r1" } };
        var context = new RecordingContext(request);

        Assert.True(registry.TryGet(TrainingJobKinds.Train, out var run));
        await run(request, context, CancellationToken.None);

        // The three phases run in this order, each as its own child process.
        Assert.Equal(["krea2_cache_latents.py", "krea2_cache_text_encoder_outputs.py", "krea2_train_network.py"],
            runner.Specs.Select(spec => Path.GetFileName(spec.Arguments[0])));
        var dataset = Path.Combine(_dir, "work", "dataset");
        // Only included photographs reach the dataset, each beside a caption, so c.png gets one
        // written although it had none.
        Assert.Equal(["a.jpg", "a.txt", "c.png", "c.txt"], Directory.GetFiles(dataset).Select(Path.GetFileName).Order());
        Assert.Contains($"image_directory = \"{dataset}\"", File.ReadAllText(Path.Combine(_dir, "work", "dataset.toml")));
        // The last report is the finished one; it lists both checkpoints and recommends the final
        // file without a step suffix.
        var done = context.Reports[^1];
        Assert.True(done.Done);
        Assert.Equal(["ohwx-ada-r1-000001.safetensors", "ohwx-ada-r1.safetensors"], done.Checkpoints.Select(Path.GetFileName));
        Assert.EndsWith("ohwx-ada-r1.safetensors", done.RecommendedCheckpoint);
    }

    [Fact]
    public void The_train_command_names_the_models_settings_and_card_and_runs_under_accelerate_when_given()
    {
        // Blocks to swap 12, a resume state folder and pinned model paths are given; the pinned
        // paths override the /m paths in Options.
        var context = new TrainingCommandContext(new Krea2Profile(), TrainingSettings.ForPreset(Calletec.Core.Common.TrainingPreset.Balanced),
            new ArgvPaths("/w/dataset.toml", "/w/out", "ada"), BlocksToSwap: 12, new ResumePlan("/w/out/ada-000002-state"))
        {
            PinnedModels = new TrainingModelPaths("/pin/dit", "/pin/vae", "/pin/te"),
        };
        // Options here names an accelerate executable, so the trainer script becomes an argument
        // of accelerate launch, after the launch flags.
        var spec = new MusubiTrainingCommandFactory(Options("/usr/bin/accelerate")).CreateTrainCommand(context);

        Assert.Equal("/usr/bin/accelerate", spec.FileName);
        Assert.Equal(["launch", "--num_cpu_threads_per_process", "1", "--mixed_precision", "bf16", "/opt/trainer/src/musubi_tuner/krea2_train_network.py"], spec.Arguments.Take(6));
        Assert.Equal("/pin/dit", ScriptedProcessRunner.ValueAfter(spec, "--dit"));
        Assert.Equal("12", ScriptedProcessRunner.ValueAfter(spec, "--blocks_to_swap"));
        Assert.Equal("/w/out/ada-000002-state", ScriptedProcessRunner.ValueAfter(spec, "--resume"));
        Assert.Equal("0.0001", ScriptedProcessRunner.ValueAfter(spec, "--learning_rate"));
        Assert.Equal("1", spec.Environment["CUDA_VISIBLE_DEVICES"]);
    }

    [Fact]
    public void A_run_whose_work_folder_is_where_the_photographs_are_kept_is_refused_before_anything_is_deleted()
    {
        var document = Project(("a.jpg", true, null));
        var project = LikenessProject.FromJson(File.ReadAllText(document));
        // The photographs' source folder is pointed at work/dataset, the folder the plan would
        // rebuild.
        project.SourceFolder = Path.Combine(_dir, "work", "dataset");
        Directory.CreateDirectory(project.SourceFolder);
        File.WriteAllText(Path.Combine(project.SourceFolder, "keep.jpg"), "x");

        var e = Assert.Throws<InvalidOperationException>(() => TrainingPipelineRunner.Plan(
            new JobRequest(TrainingJobKinds.Train), project, document, TrainingSettings.ForPreset(Calletec.Core.Common.TrainingPreset.Balanced)));
        Assert.Equal(TrainingOutcomeCopy.DatasetHoldsThePhotographs, e.Message);
        // keep.jpg survives, so the check runs before the dataset folder is cleared.
        Assert.True(File.Exists(Path.Combine(project.SourceFolder, "keep.jpg")));
    }

    [Fact]
    public void The_dataset_step_captions_each_photograph_from_the_project_document_it_is_handed()
    {
        var document = Project(("a.jpg", true, null));
        var project = LikenessProject.FromJson(File.ReadAllText(document));
        project.Trigger = "Ada Walker";
        project.SubjectDescriptor = "man";
        // The with expression copies the first image record with a close-up framing.
        project.Images = [project.Images[0] with { FramingClass = Calletec.Core.Common.Framing.Closeup }];

        TrainingPipelineRunner.Plan(new JobRequest(TrainingJobKinds.Train), project, document, TrainingSettings.ForPreset(Calletec.Core.Common.TrainingPreset.Balanced));

        // The caption is the trigger, the subject descriptor, then a comma and the framing's
        // words, taken from the project object handed to Plan rather than from the document on
        // disk.
        Assert.Equal("Ada Walker man, close-up", File.ReadAllText(Path.Combine(_dir, "work", "dataset", "a.txt")));
    }

    [Theory]
    [InlineData(1, false, "torch.OutOfMemoryError: CUDA out of memory.", TrainingFailureKind.OutOfMemory)]
    [InlineData(1, false, "OSError: [Errno 28] No space left on device", TrainingFailureKind.DiskFull)]
    [InlineData(-1, true, "", TrainingFailureKind.Stalled)]
    [InlineData(1, false, "ValueError: no images in the dataset", TrainingFailureKind.Generic)]
    public void A_failed_phase_is_classed_from_its_error_lines(int exit, bool timedOut, string stderr, TrainingFailureKind kind)
    {
        // Exit code and timeout come from the result while the error tail is passed separately, so
        // the Stalled row needs no error text.
        var result = new ProcessResult(exit, false, [new ProcessOutputLine(OutputChannel.StandardError, stderr)], timedOut);
        var failure = TrainingPipelineRunner.Classify(TrainingPhase.Train, result, [stderr]);
        Assert.Equal(kind, failure.Kind);
        Assert.Equal(TrainingPhase.Train, failure.Phase);
    }

    [Fact]
    public async Task A_machine_known_to_have_no_CUDA_device_is_refused_before_anything_starts()
    {
        var runner = new ScriptedProcessRunner((_, _) => new ProcessResult(0, false, []));
        // The device answer is known to be absent, so the run must be refused up front.
        var registry = new JobRunnerRegistry(() => [new TrainingPipelineRunner(runner, () => Options(), new GpuLease(), CudaDevicePresence.Known(CudaDeviceAnswer.Absent))]);
        registry.TryGet(TrainingJobKinds.Train, out var run);
        var request = new JobRequest(TrainingJobKinds.Train) { Parameters = new Dictionary<string, string> { [TrainingParameters.Project] = Project(("a.jpg", true, null)) } };

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => run(request, new RecordingContext(request), CancellationToken.None));
        // IsRefusal recognises the message and no spec was recorded, so nothing was launched.
        Assert.True(CudaDeviceGate.IsRefusal(e.Message));
        Assert.Empty(runner.Specs);
    }
}
