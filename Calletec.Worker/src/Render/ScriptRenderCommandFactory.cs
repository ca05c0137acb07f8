/*
 * Builds the render child's command for render.py: the inference Python, the three model files,
 * the likeness's checkpoint(s) with their multipliers, the prompt and its folder (or, for a batch,
 * the files listing them), and the dials, formatted with the invariant culture. The pinned card is
 * set through CUDA_VISIBLE_DEVICES.
 */
using System.Globalization;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;

namespace Calletec.Worker.Render;

public sealed class ScriptRenderCommandFactory : IRenderCommandFactory
{
    private readonly Func<RenderRunnerOptions> _options;

    public ScriptRenderCommandFactory(Func<RenderRunnerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>
    /// A single render needs both the prompt and its output folder; a missing or empty value throws
    /// and names the key.
    /// </summary>
    public ProcessSpec CreateRenderCommand(JobRequest request, RenderKnobs knobs)
    {
        ArgumentNullException.ThrowIfNull(request);
        var prompt = Required(request, WorkerParameters.Prompt);
        var outDir = Required(request, WorkerParameters.OutDir);
        return Spec(request, knobs, ["--prompt", prompt, "--out-dir", outDir]);
    }

    /// <summary>
    /// A batch render passes only the two list-file paths; the prompts and folders themselves reach
    /// the child through those files.
    /// </summary>
    public ProcessSpec CreateBatchCommand(JobRequest request, RenderKnobs knobs, RenderBatchCommand command)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(command);
        return Spec(request, knobs, ["--prompt-file", command.PromptFile, "--out-dir-file", command.OutDirFile]);
    }

    private ProcessSpec Spec(JobRequest request, RenderKnobs knobs, IReadOnlyList<string> what)
    {
        ArgumentNullException.ThrowIfNull(knobs);
        // The options are read once per spec, so one command never mixes two snapshots.
        var options = _options();
        // The interpreter, the script and the image model must be set. The VAE and text encoder
        // paths are passed as they are, empty included.
        ChildCommands.RequireOption(options.InferencePythonExecutable, "the inference Python");
        ChildCommands.RequireOption(options.RenderScript, "the render script");
        ChildCommands.RequireOption(options.DitPath, "the image model");
        var args = new List<string>
        {
            options.RenderScript,
            "--dit", options.DitPath,
            "--vae", options.VaePath,
            "--text-encoder", options.TextEncoderPath,
        };
        // Multipliers pair with checkpoints by position; checkpoint lines come first, then merged
        // checkpoints. With checkpoints A and B and multipliers "0.8", A gets 0.8 and B gets the
        // knobs' LoraMultiplier, formatted by ChildCommands.Fmt.
        var multipliers = Split(request.Parameters.GetValueOrDefault(WorkerParameters.LoraMultipliers));
        var checkpoints = Split(request.Parameters.GetValueOrDefault(WorkerParameters.Checkpoint))
            .Concat(Split(request.Parameters.GetValueOrDefault(WorkerParameters.MergedCheckpoints)))
            .ToArray();
        for (var i = 0; i < checkpoints.Length; i++)
        {
            args.AddRange(["--lora", checkpoints[i]]);
            args.AddRange(["--lora-multiplier", i < multipliers.Length ? multipliers[i] : ChildCommands.Fmt(knobs.LoraMultiplier)]);
        }

        // The prompt arguments go after the LoRA arguments and before the dials.
        args.AddRange(what);
        args.AddRange([
            "--seed", knobs.Seed.ToString(CultureInfo.InvariantCulture),
            "--count", knobs.Count.ToString(CultureInfo.InvariantCulture),
            "--width", knobs.Width.ToString(CultureInfo.InvariantCulture),
            "--height", knobs.Height.ToString(CultureInfo.InvariantCulture),
            "--steps", knobs.Steps.ToString(CultureInfo.InvariantCulture),
            "--guidance-scale", ChildCommands.Fmt(knobs.GuidanceScale),
            "--blocks-to-swap", knobs.BlocksToSwap.ToString(CultureInfo.InvariantCulture),
        ]);
        // The optional flags are added only when set: a non-empty negative, a mu value, the two
        // switches and a manifest path.
        if (knobs.Negative.Length > 0)
            args.AddRange(["--negative", knobs.Negative]);
        if (knobs.Mu is { } mu)
            args.AddRange(["--mu", ChildCommands.Fmt(mu)]);
        if (knobs.Fp8Scaled)
            args.Add("--fp8-scaled");
        if (knobs.TextEncoderCpu)
            args.Add("--text-encoder-cpu");
        if (knobs.Manifest.Length > 0)
            args.AddRange(["--manifest", knobs.Manifest]);

        // This dictionary holds only the variables set below, and is empty when no card is pinned
        // and no trace is given.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        if (options.CudaDevice is { } device)
            environment["CUDA_VISIBLE_DEVICES"] = device.ToString(CultureInfo.InvariantCulture);
        if (request.Parameters.GetValueOrDefault(WorkerParameters.Traceparent) is { Length: > 0 } trace)
            environment["TRACEPARENT"] = trace;
        // The child runs in the render script's folder, under the deadline from the options.
        return new ProcessSpec
        {
            FileName = options.InferencePythonExecutable,
            Arguments = args,
            WorkingDirectory = Path.GetDirectoryName(options.RenderScript),
            Environment = environment,
            Deadline = options.Deadline,
        };
    }

    private static string Required(JobRequest request, string key)
        => request.Parameters.GetValueOrDefault(key) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"A render needs '{key}'.");

    /// <summary>
    /// Splits on newlines, trims every entry and drops blank ones, so "a\n \n b " gives ["a", "b"]
    /// and null or whitespace gives an empty array.
    /// </summary>
    internal static string[] Split(string? joined)
        => string.IsNullOrWhiteSpace(joined)
            ? []
            : joined.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
