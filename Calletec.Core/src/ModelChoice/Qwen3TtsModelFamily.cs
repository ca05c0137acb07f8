namespace Calletec.Core.ModelChoice;

/// <summary>
/// qwen3-tts clones a voice from a short recording and says text in that
/// voice. Its schema holds the run-time generation values a person may tune:
/// the precision, the sampling values and the length bounds of the reference
/// recording.
/// </summary>
public sealed class Qwen3TtsModelFamily : ModelFamily
{
    /// <summary>The key recipes name this family by.</summary>
    public const string FamilyKey = "qwen3-tts";

    /// <summary>Implements ModelFamily.</summary>
    public override string Key { get; } = FamilyKey;

    /// <summary>Implements ModelFamily.</summary>
    public override string Feature { get; } = "voice";

    /// <summary>The run-time tuning a person can choose, each with its default
    /// and range.</summary>
    public override System.Collections.Generic.IReadOnlyList<RecipeSetting> Schema { get; } = new[]
    {
        RecipeSetting.Choice("dtype", "bf16", "bf16", "fp16", "fp32"),
        RecipeSetting.Whole("top_k", 50, 1, 500),
        RecipeSetting.Number("top_p", 1.0, 0.01, 1.0),
        RecipeSetting.Number("temperature", 0.9, 0.05, 2.0),
        RecipeSetting.Number("repetition_penalty", 1.05, 1.0, 2.0),
        // length bounds, in seconds, of the reference recording the voice is
        // learned from
        RecipeSetting.Number("reference_min_seconds", 9.0, 3.0, 30.0),
        RecipeSetting.Number("reference_max_seconds", 14.0, 3.0, 30.0),
    };
}
