/*
 * Where rendering finds its tools and weights on this machine: the inference Python and render
 * script, the trainer checkout, the three model files, the models root, the card it is pinned to
 * and how many blocks it swaps, plus the guidance and negative prompt it renders with.
 */
using Calletec.Core.Training;

namespace Calletec.Worker.Render;

public sealed partial class RenderRunnerOptions
{
    public required IBaseModelCatalogue Models { get; init; }

    public RenderSettings Settings { get; init; } = new();

    public required string InferencePythonExecutable { get; init; }

    public required string RenderScript { get; init; }

    public string GenerateScript { get; init; } = string.Empty;

    public string MusubiRoot { get; init; } = string.Empty;

    public string DitPath { get; init; } = string.Empty;

    public string VaePath { get; init; } = string.Empty;

    public string TextEncoderPath { get; init; } = string.Empty;

    public string ModelsRoot { get; init; } = string.Empty;

    public int? CudaDevice { get; init; }

    public int BlocksToSwap { get; init; }

    /// <summary>How long one render child may run.</summary>
    public TimeSpan Deadline { get; init; } = TimeSpan.FromMinutes(30);
}

/// <summary>The guidance scale and negative prompt a render uses unless a job names its own.</summary>
public sealed record RenderSettings
{
    public double GuidanceScale { get; init; } = 1.0;

    public string Negative { get; init; } = string.Empty;

    /// <summary>
    /// These settings with the given overrides: a blank value keeps the default; a guidance that is
    /// not a number is refused, naming where it came from.
    /// </summary>
    public RenderSettings WithOverrides(string guidance, string negative, string source)
    {
        var next = this;
        if (!string.IsNullOrWhiteSpace(guidance))
        {
            if (!double.TryParse(guidance, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var scale)
                || !double.IsFinite(scale) || scale <= 0)
                throw new InvalidOperationException($"{source} must be a positive number, such as 1.0.");
            next = next with { GuidanceScale = scale };
        }

        if (!string.IsNullOrWhiteSpace(negative))
            next = next with { Negative = negative };
        return next;
    }
}

/// <summary>The dials of one render, read from the job and the options.</summary>
public sealed record RenderKnobs(
    int Width,
    int Height,
    int Steps,
    long Seed,
    double GuidanceScale,
    string Negative,
    double LoraMultiplier,
    int BlocksToSwap,
    bool Fp8Scaled,
    bool TextEncoderCpu,
    double? Mu = null,
    int Count = 1,
    string Manifest = "");

/// <summary>A render of many prompts, each to its own folder, through files the child reads.</summary>
public sealed record RenderBatchCommand(IReadOnlyList<string> Prompts, IReadOnlyList<string> OutDirs, string PromptFile, string OutDirFile);
