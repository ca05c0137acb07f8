/*
 * Builds the three trainer commands of a run for the musubi-tuner checkout: latent caching and
 * text-encoder caching run its scripts with the training Python; training runs under accelerate
 * when a launcher is configured. Settings are formatted with the invariant culture, model files
 * come from the pinned paths when the run carries them, and the pinned card is set through
 * CUDA_VISIBLE_DEVICES.
 */
using System.Globalization;
using Calletec.Infrastructure.Processes;

namespace Calletec.Worker.Training;

public sealed class MusubiTrainingCommandFactory : ITrainingCommandFactory
{
    /// <summary>The trainer's entry points, each named after the base model's key: krea2_train_network.py.</summary>
    public const string CacheLatentsStep = "cache_latents";
    public const string CacheTextEncoderStep = "cache_text_encoder_outputs";
    public const string TrainStep = "train_network";

    private readonly TrainingRunnerOptions _options;

    public MusubiTrainingCommandFactory(TrainingRunnerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    public ProcessSpec CreateCacheLatentsCommand(TrainingCommandContext context)
    {
        var models = ModelsOf(context);
        return Python(ScriptFor(context, CacheLatentsStep), [
            "--dataset_config", context.Paths.DatasetConfig,
            "--vae", models.Vae,
        ]);
    }

    public ProcessSpec CreateCacheTextEncoderCommand(TrainingCommandContext context)
    {
        var models = ModelsOf(context);
        return Python(ScriptFor(context, CacheTextEncoderStep), [
            "--dataset_config", context.Paths.DatasetConfig,
            "--text_encoder", models.TextEncoder,
            "--batch_size", "1",
        ]);
    }

    public ProcessSpec CreateTrainCommand(TrainingCommandContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var s = context.Settings;
        var models = ModelsOf(context);
        var args = new List<string>
        {
            "--dit", models.RawDit,
            "--vae", models.Vae,
            "--text_encoder", models.TextEncoder,
            "--dataset_config", context.Paths.DatasetConfig,
            "--mixed_precision", "bf16",
            "--timestep_sampling", SnakeCase(s.TimestepSampling.ToString()),
            "--discrete_flow_shift", Fmt(s.DiscreteFlowShift),
            "--optimizer_type", s.Optimizer,
            "--learning_rate", Fmt(s.LearningRate),
            "--network_module", "networks.lora_" + context.Profile.Key,
            "--network_dim", Fmt(s.NetworkDim),
            "--network_alpha", Fmt(s.NetworkAlpha),
            "--max_train_epochs", Fmt(s.MaxTrainEpochs),
            "--save_every_n_epochs", Fmt(s.SaveEveryNEpochs),
            "--save_state",
            "--seed", Fmt(s.Seed),
            "--output_dir", context.Paths.OutputDirectory,
            "--output_name", context.Paths.OutputName,
        };
        if (s.MaxTrainSteps is { } steps)
            args.AddRange(["--max_train_steps", Fmt(steps)]);
        if (s.Sdpa)
            args.Add("--sdpa");
        if (s.GradientCheckpointing)
            args.Add("--gradient_checkpointing");
        if (s.Fp8Base)
            args.Add("--fp8_base");
        if (s.Fp8Scaled)
            args.Add("--fp8_scaled");
        if (context.BlocksToSwap > 0)
            args.AddRange(["--blocks_to_swap", Fmt(context.BlocksToSwap)]);
        if (context.Resume is { } resume)
            args.AddRange(["--resume", resume.StateDirectory]);

        if (string.IsNullOrEmpty(_options.AccelerateExecutable))
            return Python(ScriptFor(context, TrainStep), args);

        return Spec(_options.AccelerateExecutable,
            ["launch", "--num_cpu_threads_per_process", "1", "--mixed_precision", "bf16", ScriptPath(ScriptFor(context, TrainStep)), .. args]);
    }

    /// <summary>The file name of one trainer step for the run's base model.</summary>
    public static string ScriptFor(TrainingCommandContext context, string step) => $"{context.Profile.Key}_{step}.py";

    /// <summary>The trainer script's path in the checkout.</summary>
    public string ScriptPath(string script) => Path.Combine(_options.MusubiRoot, "src", "musubi_tuner", script);

    private TrainingModelPaths ModelsOf(TrainingCommandContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.PinnedModels ?? new TrainingModelPaths(_options.RawModelPath, _options.VaePath, _options.TextEncoderPath);
    }

    private ProcessSpec Python(string script, IReadOnlyList<string> args)
        => Spec(_options.TrainingPythonExecutable, [ScriptPath(script), .. args]);

    private ProcessSpec Spec(string fileName, IReadOnlyList<string> args)
    {
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_options.CudaDevice is { } device)
            environment["CUDA_VISIBLE_DEVICES"] = Fmt(device);
        return new ProcessSpec
        {
            FileName = fileName,
            Arguments = args,
            WorkingDirectory = Directory.Exists(_options.MusubiRoot) ? _options.MusubiRoot : null,
            Environment = environment,
            Deadline = _options.PhaseDeadline,
        };
    }

    /// <summary>"FluxShift" reads "flux_shift", the trainer's spelling of the choice.</summary>
    private static string SnakeCase(string name)
        => string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));

    private static string Fmt(double value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Fmt(int value) => value.ToString(CultureInfo.InvariantCulture);
}
