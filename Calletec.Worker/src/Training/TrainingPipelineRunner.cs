/*
 * Runs the train-pipeline job on this machine: it reads the likeness's project document (its own
 * "project" parameter, or a shipped set hydrated under the hydrated root), gathers the included
 * photographs and their captions into the work folder's dataset, writes the trainer's dataset
 * config, and then runs the three trainer phases in turn (cache latents, cache the text encoder,
 * train) through the process runner while holding the GPU turn. Progress lines become the job's
 * progress; the trainer's "avr_loss=" lines its loss. A failing phase is classed from its stderr
 * tail. The finished run reports the saved versions and the one to use.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Calletec.Core.Captions;
using Calletec.Core.Common;
using Calletec.Core.Project;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Hydration;
using Calletec.Worker.Render;

namespace Calletec.Worker.Training;

public sealed partial class TrainingPipelineRunner : IJobRunnerSource
{
    public const string NoProjectSentence =
        "Training did not start because the likeness's project could not be found. Nothing has been changed.";

    public const string NoPhotographsSentence =
        "Training did not start because no photograph of this likeness is chosen for training. Nothing has been changed.";

    private const int TailLimit = 25;

    private readonly IProcessRunner _processRunner;
    private readonly Func<TrainingRunnerOptions> _options;
    private readonly IGpuLease _gpuLease;
    private readonly Func<TrainingRunnerOptions, ITrainingCommandFactory> _commands;
    private readonly ICudaDevicePresence? _cuda;
    private readonly IJobProcessRegistry? _processes;
    private readonly Func<ModelHydrationRunnerOptions>? _hydration;

    public TrainingPipelineRunner(
        IProcessRunner processRunner,
        Func<TrainingRunnerOptions> options,
        IGpuLease gpuLease,
        ICudaDevicePresence? cuda = null,
        IJobProcessRegistry? processes = null,
        Func<ModelHydrationRunnerOptions>? hydration = null,
        Func<TrainingRunnerOptions, ITrainingCommandFactory>? commands = null)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(gpuLease);
        _processRunner = processRunner;
        _options = options;
        _gpuLease = gpuLease;
        _cuda = cuda;
        _processes = processes;
        _hydration = hydration;
        _commands = commands ?? (o => new MusubiTrainingCommandFactory(o));
    }

    public void RegisterInto(IJobRunnerRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(TrainingJobKinds.Train, new JobRunner(RunAsync));
    }

    private async Task RunAsync(JobRequest request, IJobContext context, CancellationToken cancellationToken)
    {
        CudaDeviceGate.EnsureDevice(_cuda, TrainingJobKinds.Train);
        var options = _options();
        var hydratedRoot = _hydration?.Invoke() is { } h ? h.ModelsRootForJob?.Invoke() ?? h.ModelsRoot : null;
        // The job's own project wins; a shipped set is looked for under the hydrated root
        // (TrainingPipelineRunner.Hydrated.cs, HydratedTrainingSet.ResolveProjectPath).
        var projectPath = request.Parameters.GetValueOrDefault(TrainingParameters.Project) is { } own && !string.IsNullOrWhiteSpace(own)
            ? own
            : null;
        if (projectPath is null)
            ResolveShippedProject(request, hydratedRoot, ref projectPath);
        if (projectPath is null || !File.Exists(projectPath))
            throw new InvalidOperationException(NoProjectSentence);

        var project = LikenessProject.FromJson(await File.ReadAllTextAsync(projectPath, cancellationToken).ConfigureAwait(false));
        var settings = TrainingSettings.FromConfig(project.Training);
        if (int.TryParse(request.Parameters.GetValueOrDefault(TrainingSubmissionParameters.TrainingResolution), NumberStyles.Integer, CultureInfo.InvariantCulture, out var resolution))
            settings = settings with { Resolution = resolution };
        var key = request.Parameters.GetValueOrDefault(TrainingSubmissionParameters.BaseModelKey) ?? project.BaseModelKey;
        var profile = (key is { Length: > 0 } ? options.Models.Resolve(key, BaseModelUse.Training) : null) ?? options.Models.Head;

        var plan = Plan(request, project, projectPath, settings);
        var context2 = new TrainingCommandContext(profile, settings, plan.Paths, plan.BlocksToSwap, plan.Resume);
        var commands = _commands(options);

        var (turn, _) = await GpuTurn.TakeAsync(_gpuLease, context, cancellationToken).ConfigureAwait(false);
        await using (turn.ConfigureAwait(false))
        {
            if (plan.Resume is null)
            {
                await RunPhaseAsync(TrainingPhase.CacheLatents, commands.CreateCacheLatentsCommand(context2), context, cancellationToken).ConfigureAwait(false);
                await RunPhaseAsync(TrainingPhase.CacheTextEncoder, commands.CreateCacheTextEncoderCommand(context2), context, cancellationToken).ConfigureAwait(false);
            }

            await RunPhaseAsync(TrainingPhase.Train, commands.CreateTrainCommand(context2), context, cancellationToken).ConfigureAwait(false);
        }

        var versions = SavedVersions(plan.Paths);
        var final = Path.Combine(plan.Paths.OutputDirectory, plan.Paths.OutputName + ".safetensors");
        if (!File.Exists(final))
            throw new TrainingFailureException(TrainingFailureKind.NoVersionSaved, TrainingPhase.Train,
                "Training finished without saving a version of the likeness. Nothing else was changed.");
        context.Report(new JobProgress
        {
            Phase = PhaseName(TrainingPhase.Train),
            PhaseIndex = 3,
            PhaseTotal = 3,
            Percent = 100,
            Done = true,
            Checkpoints = versions,
            RecommendedCheckpoint = final,
            Message = versions.Count == 1 ? "Training finished. One version was saved." : $"Training finished. {versions.Count} versions were saved.",
        });
    }

    /// <summary>The dataset, its config and the names a run trains under.</summary>
    internal static TrainingPlan Plan(JobRequest request, LikenessProject project, string projectPath, TrainingSettings settings)
    {
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(projectPath)) ?? ".";
        var workDir = request.Parameters.GetValueOrDefault(TrainingParameters.WorkDir) is { Length: > 0 } asked
            ? asked
            : project.WorkDir is { Length: > 0 } w ? w : Path.Combine(projectDir, "work");
        var dataset = Path.Combine(workDir, "dataset");
        if (project.SourceFolder is { Length: > 0 } source
            && string.Equals(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(dataset).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
            throw new InvalidOperationException(TrainingOutcomeCopy.DatasetHoldsThePhotographs);

        var included = project.Images.Where(image => image.Include).Select(image => (image.Path, image.FramingClass)).ToArray();
        if (included.Length == 0)
            throw new InvalidOperationException(NoPhotographsSentence);

        Directory.CreateDirectory(dataset);
        foreach (var stale in Directory.EnumerateFiles(dataset))
            File.Delete(stale);
        foreach (var (photograph, framing) in included)
        {
            var target = Path.Combine(dataset, Path.GetFileName(photograph));
            File.Copy(photograph, target, overwrite: true);
            var caption = Path.ChangeExtension(photograph, ".txt");
            if (File.Exists(caption))
                File.Copy(caption, Path.ChangeExtension(target, ".txt"), overwrite: true);
            else
                File.WriteAllText(Path.ChangeExtension(target, ".txt"), CaptionComposer.Compose(project.Trigger, project.SubjectDescriptor, framing, 0, CaptionStyle.TriggerPlusFraming));
        }

        var cache = Path.Combine(workDir, "cache");
        var config = Path.Combine(workDir, "dataset.toml");
        File.WriteAllText(config, DatasetConfig(dataset, cache, settings), new UTF8Encoding(false));

        var output = project.OutputDir is { Length: > 0 } o ? o : Path.Combine(workDir, "output");
        Directory.CreateDirectory(output);
        var stamp = request.Parameters.GetValueOrDefault(TrainingParameters.RunStamp);
        var name = SafeName(project.Trigger ?? project.Name ?? "likeness") + (stamp is { Length: > 0 } ? "-" + SafeName(stamp) : string.Empty);
        var blocks = int.TryParse(request.Parameters.GetValueOrDefault(TrainingParameters.BlocksToSwap), NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) && b > 0 ? b : 0;
        var resume = request.Parameters.GetValueOrDefault(TrainingParameters.Resume) is { Length: > 0 } state && Directory.Exists(state)
            ? new ResumePlan(state)
            : null;
        return new TrainingPlan(new ArgvPaths(config, output, name), blocks, resume);
    }

    /// <summary>The trainer's dataset config (TOML): one image dataset with its captions beside it.</summary>
    internal static string DatasetConfig(string dataset, string cache, TrainingSettings settings)
    {
        static string Quote(string path) => "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        var r = settings.Resolution.ToString(CultureInfo.InvariantCulture);
        return $"""
            [general]
            resolution = [{r}, {r}]
            caption_extension = ".txt"
            batch_size = 1
            enable_bucket = true

            [[datasets]]
            image_directory = {Quote(dataset)}
            cache_directory = {Quote(cache)}
            num_repeats = {settings.NumRepeats.ToString(CultureInfo.InvariantCulture)}

            """;
    }

    private async Task RunPhaseAsync(TrainingPhase phase, ProcessSpec spec, IJobContext context, CancellationToken cancellationToken)
    {
        var index = (int)phase + 1;
        var tail = new ConcurrentQueue<string>();
        double? loss = null;
        var losses = new List<double>();
        var lastEpoch = 0;
        var spec2 = spec with
        {
            OnStarted = process =>
            {
                spec.OnStarted?.Invoke(process);
                _processes?.Register(context.JobId, process);
            },
        };
        var progress = new SynchronousProgress<ProgressUpdate>(update => context.Report(new JobProgress
        {
            Phase = PhaseName(phase),
            PhaseIndex = index,
            PhaseTotal = 3,
            Percent = update.Percent,
            Step = phase == TrainingPhase.Train ? update.Current : 0,
            TotalSteps = phase == TrainingPhase.Train ? update.Total : 0,
            Epoch = lastEpoch,
            Loss = loss,
            LossHistory = Snapshot(losses),
            LogLines = tail.ToArray(),
        }));

        ProcessResult result;
        try
        {
            result = await _processRunner.RunAsync(spec2, progress, line =>
            {
                tail.Enqueue(line.Text);
                while (tail.Count > TailLimit)
                    tail.TryDequeue(out _);
                if (LossLine().Match(line.Text) is { Success: true } m
                    && double.TryParse(m.Groups["loss"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    loss = value;
                    lock (losses)
                        losses.Add(value);
                    if (int.TryParse(m.Groups["epoch"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
                        lastEpoch = epoch;
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _processes?.Unregister(context.JobId);
        }

        if (result.Cancelled || cancellationToken.IsCancellationRequested)
            throw new OperationCanceledException(cancellationToken);
        if (result.ExitCode == 0 && !result.TimedOut && result.OutputFault is null)
            return;

        var stderr = result.Output.Where(o => o.Channel == OutputChannel.StandardError).Select(o => o.Text).TakeLast(TailLimit).ToArray();
        // A run Windows ended by signing out or shutting down says so rather than that it failed.
        if (Hosting.SessionEndSignal.Process.Reason is { } ended)
            throw new TrainingFailureException(TrainingFailureKind.SessionEnded, phase, TrainingOutcomeCopy.SessionEndedMessage(ended), stderr);
        throw Classify(phase, result, stderr);
    }

    /// <summary>What a failed phase says: a stall, memory or disk named by its stderr, else the plain failure.</summary>
    internal static TrainingFailureException Classify(TrainingPhase phase, ProcessResult result, IReadOnlyList<string> stderr)
    {
        if (result.TimedOut)
            return new TrainingFailureException(TrainingFailureKind.Stalled, phase,
                "Training stopped making progress, so Calletec ended it. Every hour already completed is saved, and nothing left this machine.", stderr);
        if (result.OutputFault is not null)
            return new TrainingFailureException(TrainingFailureKind.UnreadOutput, phase,
                TrainingOutcomeCopy.UnreadOutputMessage(TrainingPlace.ThisMachine), stderr);
        if (stderr.Any(line => line.Contains("out of memory", StringComparison.OrdinalIgnoreCase)))
            return new TrainingFailureException(TrainingFailureKind.OutOfMemory, phase,
                "Training paused. Your GPU ran out of memory, usually another program asking for it mid-run. Nothing is lost: every hour completed is saved. Close what you can spare, then choose Resume.", stderr);
        if (stderr.Any(line => line.Contains("No space left on device", StringComparison.OrdinalIgnoreCase) || line.Contains("[Errno 28]", StringComparison.Ordinal)))
            return new TrainingFailureException(TrainingFailureKind.DiskFull, phase,
                "Training stopped because the disk is full. Every hour already completed is saved. Free some space, then choose Resume.", stderr);
        return new TrainingFailureException(TrainingFailureKind.Generic, phase,
            "Training stopped while it was learning. Every hour already completed is saved, and nothing left this machine.", stderr);
    }

    /// <summary>The versions saved so far, oldest first, the final one last.</summary>
    internal static IReadOnlyList<string> SavedVersions(ArgvPaths paths)
        => Directory.Exists(paths.OutputDirectory)
            ? Directory.EnumerateFiles(paths.OutputDirectory, paths.OutputName + "*.safetensors")
                .OrderBy(path => Path.GetFileNameWithoutExtension(path).Length == paths.OutputName.Length ? 1 : 0)
                .ThenBy(path => path, StringComparer.Ordinal)
                .ToArray()
            : [];

    /// <summary>The document of a shipped set hydrated under the root, when the job names one.</summary>
    static partial void ResolveShippedProject(JobRequest request, string? hydratedRoot, ref string? projectPath);

    internal static string PhaseName(TrainingPhase phase) => phase switch
    {
        TrainingPhase.CacheLatents => "cache-latents",
        TrainingPhase.CacheTextEncoder => "cache-text-encoder",
        _ => "train",
    };

    private static double[] Snapshot(List<double> losses)
    {
        lock (losses)
            return losses.ToArray();
    }

    private static string SafeName(string text)
    {
        var safe = new string(text.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        return safe.Length == 0 ? "likeness" : safe;
    }

    [GeneratedRegex(@"epoch (?<epoch>\d+)/\d+.*avr_loss=(?<loss>[-+0-9.eE]+)")]
    private static partial Regex LossLine();

    internal sealed record TrainingPlan(ArgvPaths Paths, int BlocksToSwap, ResumePlan? Resume);
}
