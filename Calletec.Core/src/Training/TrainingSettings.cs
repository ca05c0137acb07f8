/*
 * Holds one training run's settings as an immutable record with fixed inclusive bounds, and
 * converts them field by field to and from TrainingConfig. ForPreset builds its result through
 * TrainingConfig.ForPreset and then FromConfig, so preset defaults come from the config side and
 * not from the property initializers here. Validate runs every check and collects all failures
 * rather than stopping at the first one. IsValid and EnsureValid both call Validate again on each
 * use, and CapSteps applies the optional step cap to a planned count.
 */
using Calletec.Core.Common;
using Calletec.Core.Project;

namespace Calletec.Core.Training;

/// <summary>
/// Validated, typed run inputs: the backend config plus the per-model LoRA
/// target the chosen training script consumes. It mirrors
/// <see cref="TrainingConfig"/> field for field rather than inheriting it.
/// </summary>
public sealed record TrainingSettings
{
    /// <summary>Lower bound for the LoRA network rank, in dimensions.</summary>
    public const int NetworkDimMin = 4;

    /// <summary>Upper bound for the LoRA network rank, in dimensions.</summary>
    public const int NetworkDimMax = 128;

    /// <summary>Lower bound for the requested epoch count.</summary>
    public const int EpochsMin = 1;

    /// <summary>Upper bound for the requested epoch count.</summary>
    public const int EpochsMax = 20;

    /// <summary>Lower bound for an explicit step cap, when one is set.</summary>
    public const int MaxTrainStepsMin = 1;

    /// <summary>Lower bound for the checkpoint interval, in epochs.</summary>
    public const int SaveEveryMin = 1;

    /// <summary>Upper bound for the checkpoint interval, in epochs.</summary>
    public const int SaveEveryMax = 4;

    /// <summary>Lower bound for per-image dataset repeats.</summary>
    public const int NumRepeatsMin = 1;

    /// <summary>Upper bound for per-image dataset repeats.</summary>
    public const int NumRepeatsMax = 20;

    /// <summary>Lower bound for the learning rate.</summary>
    public const double LearningRateMin = 5e-05;

    /// <summary>Upper bound for the learning rate.</summary>
    public const double LearningRateMax = 2e-04;

    /// <summary>Lower bound for the discrete-flow shift.</summary>
    public const double DiscreteFlowShiftMin = 1.6;

    /// <summary>Upper bound for the discrete-flow shift.</summary>
    public const double DiscreteFlowShiftMax = 3.2;

    /// <summary>Lower bound for the training resolution edge, in pixels.</summary>
    public const int ResolutionMin = 768;

    /// <summary>Upper bound for the training resolution edge, in pixels.</summary>
    public const int ResolutionMax = 1280;

    /// <summary>The optimizers the trainer accepts.</summary>
    public static IReadOnlyList<string> ValidOptimizers { get; } = ["adamw8bit", "adamw"];

    /// <summary>The registered preset this run is pinned to.</summary>
    public TrainingPreset Preset { get; init; } = TrainingPreset.Balanced;

    /// <summary>The LoRA network rank, in dimensions.</summary>
    public int NetworkDim { get; init; } = 32;

    /// <summary>The LoRA network alpha.</summary>
    public int NetworkAlpha { get; init; } = 32;

    /// <summary>The requested epoch count.</summary>
    public int MaxTrainEpochs { get; init; } = 8;

    /// <summary>The optional step cap; unset leaves epochs the only limit.</summary>
    public int? MaxTrainSteps { get; init; }

    /// <summary>The checkpoint interval, in epochs.</summary>
    public int SaveEveryNEpochs { get; init; } = 1;

    /// <summary>The per-image dataset repeat count.</summary>
    public int NumRepeats { get; init; } = 10;

    /// <summary>The optimizer learning rate.</summary>
    public double LearningRate { get; init; } = 1e-4;

    /// <summary>The optimizer name the trainer is launched with.</summary>
    public string Optimizer { get; init; } = "adamw8bit";

    /// <summary>The noise timestep sampling strategy.</summary>
    public TimestepSampling TimestepSampling { get; init; } = TimestepSampling.Shift;

    /// <summary>The discrete-flow shift; only validated under shift sampling.</summary>
    public double DiscreteFlowShift { get; init; } = 2.5;

    /// <summary>The training resolution edge, in pixels.</summary>
    public int Resolution { get; init; } = 1024;

    /// <summary>Whether the base model is loaded in fp8; must pair with <see cref="Fp8Scaled"/>.</summary>
    public bool Fp8Base { get; init; } = true;

    /// <summary>Whether fp8 weights are scaled; must pair with <see cref="Fp8Base"/>.</summary>
    public bool Fp8Scaled { get; init; } = true;

    /// <summary>Whether gradient checkpointing is enabled.</summary>
    public bool GradientCheckpointing { get; init; } = true;

    /// <summary>Whether scaled-dot-product attention is used.</summary>
    public bool Sdpa { get; init; } = true;

    /// <summary>The training seed.</summary>
    public int Seed { get; init; } = 42;

    /// <summary>The per-model LoRA injection target.</summary>
    public LoraTarget LoraTarget { get; init; }

    /// <summary>Builds the default settings for a preset.</summary>
    public static TrainingSettings ForPreset(TrainingPreset preset)
        => FromConfig(TrainingConfig.ForPreset(preset));

    /// <summary>Builds settings from a backend config, carrying the LoRA target.</summary>
    /// <param name="config">The backend config to lift into settings.</param>
    public static TrainingSettings FromConfig(TrainingConfig config)
    {
        // A null config throws before any field is read, so a partly built record is never
        // returned.
        ArgumentNullException.ThrowIfNull(config);
        // Every property is copied by name. A property left out of this list keeps this record's
        // initializer default, so a field added to both types must be listed here and in ToConfig
        // or a round trip silently resets it.
        return new TrainingSettings
        {
            Preset = config.Preset,
            NetworkDim = config.NetworkDim,
            NetworkAlpha = config.NetworkAlpha,
            MaxTrainEpochs = config.MaxTrainEpochs,
            MaxTrainSteps = config.MaxTrainSteps,
            SaveEveryNEpochs = config.SaveEveryNEpochs,
            NumRepeats = config.NumRepeats,
            LearningRate = config.LearningRate,
            Optimizer = config.Optimizer,
            TimestepSampling = config.TimestepSampling,
            DiscreteFlowShift = config.DiscreteFlowShift,
            Resolution = config.Resolution,
            Fp8Base = config.Fp8Base,
            Fp8Scaled = config.Fp8Scaled,
            GradientCheckpointing = config.GradientCheckpointing,
            Sdpa = config.Sdpa,
            Seed = config.Seed,
            LoraTarget = config.LoraTarget,
        };
    }

    /// <summary>Converts back to the backend config.</summary>
    public TrainingConfig ToConfig() => new()
    {
        Preset = Preset,
        NetworkDim = NetworkDim,
        NetworkAlpha = NetworkAlpha,
        MaxTrainEpochs = MaxTrainEpochs,
        MaxTrainSteps = MaxTrainSteps,
        SaveEveryNEpochs = SaveEveryNEpochs,
        NumRepeats = NumRepeats,
        LearningRate = LearningRate,
        Optimizer = Optimizer,
        TimestepSampling = TimestepSampling,
        DiscreteFlowShift = DiscreteFlowShift,
        Resolution = Resolution,
        Fp8Base = Fp8Base,
        Fp8Scaled = Fp8Scaled,
        GradientCheckpointing = GradientCheckpointing,
        Sdpa = Sdpa,
        Seed = Seed,
        LoraTarget = LoraTarget,
    };

    /// <summary>
    /// Validates every bound. Fp8 base and Fp8 scaled must pair, and the
    /// discrete-flow shift is checked only under Shift timestep sampling.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // An empty list means the settings are valid, and every check below runs whatever earlier
        // checks found, so one call reports every problem.
        var failures = new List<string>();
        // Only a mismatch fails: both on and both off pass, while true/false or false/true adds a
        // failure.
        if (Fp8Base != Fp8Scaled)
            failures.Add("fp8Base and fp8Scaled must pair (both on or both off).");
        // The pattern `is < min or > max` keeps both ends inclusive: 4 and 128 pass, while 3 and
        // 129 fail.
        if (NetworkDim is < NetworkDimMin or > NetworkDimMax)
            failures.Add($"networkDim {NetworkDim} out of range [{NetworkDimMin}, {NetworkDimMax}].");
        // Alpha reuses the rank bounds and is never compared with NetworkDim, so alpha 128 with
        // rank 4 passes.
        if (NetworkAlpha is < NetworkDimMin or > NetworkDimMax)
            failures.Add($"networkAlpha {NetworkAlpha} out of range [{NetworkDimMin}, {NetworkDimMax}].");
        if (MaxTrainEpochs is < EpochsMin or > EpochsMax)
            failures.Add($"maxTrainEpochs {MaxTrainEpochs} out of range [{EpochsMin}, {EpochsMax}].");
        // An unset cap skips this check, and a set cap has a floor but no ceiling: 0 fails, while
        // 1 or 1000000 passes.
        if (MaxTrainSteps is { } cap && cap < MaxTrainStepsMin)
            failures.Add($"maxTrainSteps {cap} below the floor of {MaxTrainStepsMin}.");
        if (SaveEveryNEpochs is < SaveEveryMin or > SaveEveryMax)
            failures.Add($"saveEveryNEpochs {SaveEveryNEpochs} out of range [{SaveEveryMin}, {SaveEveryMax}].");
        if (NumRepeats is < NumRepeatsMin or > NumRepeatsMax)
            failures.Add($"numRepeats {NumRepeats} out of range [{NumRepeatsMin}, {NumRepeatsMax}].");
        // Both ends are inclusive here too: 5e-05 and 2e-04 pass, while 1e-05 fails.
        if (LearningRate < LearningRateMin || LearningRate > LearningRateMax)
            failures.Add($"learningRate {LearningRate} out of range [{LearningRateMin}, {LearningRateMax}].");
        if (Resolution is < ResolutionMin or > ResolutionMax)
            failures.Add($"resolution {Resolution} out of range [{ResolutionMin}, {ResolutionMax}].");
        // The shift is ignored under any other sampling mode, so a shift of 10 passes unless the
        // mode is Shift.
        if (TimestepSampling == TimestepSampling.Shift
            && (DiscreteFlowShift < DiscreteFlowShiftMin || DiscreteFlowShift > DiscreteFlowShiftMax))
            failures.Add(
                $"discreteFlowShift {DiscreteFlowShift} out of range [{DiscreteFlowShiftMin}, {DiscreteFlowShiftMax}].");
        // The match is ordinal and case-sensitive, so "AdamW8bit" fails even though "adamw8bit" is
        // listed.
        if (!ValidOptimizers.Contains(Optimizer, StringComparer.Ordinal))
            failures.Add($"optimizer '{Optimizer}' is not one of [{string.Join(", ", ValidOptimizers)}].");
        // Each call builds a new list, so callers may keep the result without it changing later.
        return failures;
    }

    /// <summary>
    /// Caps a planned step count by <see cref="MaxTrainSteps"/> when a cap is
    /// set, returning the planned count unchanged otherwise.
    /// </summary>
    public int CapSteps(int plannedSteps)
        => MaxTrainSteps is { } cap ? Math.Min(cap, plannedSteps) : plannedSteps;

    /// <summary>Whether every bound passes.</summary>
    public bool IsValid => Validate().Count == 0;

    /// <summary>Throws with every failure when any bound is violated.</summary>
    public void EnsureValid()
    {
        // Validation runs again here, so the check reflects this instance's current values.
        var failures = Validate();
        // The failure messages are joined with single spaces, and each one ends in a period, so
        // the exception text reads as consecutive sentences.
        if (failures.Count > 0)
            throw new InvalidOperationException("Invalid training settings: " + string.Join(" ", failures));
    }
}
