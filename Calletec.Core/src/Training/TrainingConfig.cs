/*
 * The backend's training config as the project document keeps it: the dials the trainer is
 * launched with. TrainingSettings mirrors it field for field; ForPreset holds each preset's
 * defaults (Proof: one step; Two epochs: two passes of one repeat; Fast: dim 16, 6 epochs, 8
 * repeats; Balanced: dim 32, 8 epochs, 10 repeats; High fidelity: dim 64, 12 epochs).
 */
namespace Calletec.Core.Training;

/// <summary>
/// The backend's training config: the dials the trainer is launched with. ForPreset holds each
/// preset's defaults.
/// </summary>
public sealed record TrainingConfig
{
    public TrainingPreset Preset { get; init; } = TrainingPreset.Balanced;

    public int NetworkDim { get; init; } = 32;

    public int NetworkAlpha { get; init; } = 32;

    public int MaxTrainEpochs { get; init; } = 8;

    public int? MaxTrainSteps { get; init; }

    public int SaveEveryNEpochs { get; init; } = 1;

    public int NumRepeats { get; init; } = 10;

    public double LearningRate { get; init; } = 1e-4;

    public string Optimizer { get; init; } = "adamw8bit";

    public TimestepSampling TimestepSampling { get; init; } = TimestepSampling.Shift;

    public double DiscreteFlowShift { get; init; } = 2.5;

    public int Resolution { get; init; } = 1024;

    public bool Fp8Base { get; init; } = true;

    public bool Fp8Scaled { get; init; } = true;

    public bool GradientCheckpointing { get; init; } = true;

    public bool Sdpa { get; init; } = true;

    public int Seed { get; init; } = 42;

    public LoraTarget LoraTarget { get; init; }

    /// <summary>The defaults of a preset.</summary>
    public static TrainingConfig ForPreset(TrainingPreset preset) => preset switch
    {
        // One step, only to prove the machine trains.
        TrainingPreset.Proof => new() { Preset = preset, NetworkDim = 16, NetworkAlpha = 16, MaxTrainEpochs = 1, MaxTrainSteps = 1, NumRepeats = 1 },
        // Two passes and two saved versions, so the comparison can be tried.
        TrainingPreset.TwoEpochs => new() { Preset = preset, NetworkDim = 16, NetworkAlpha = 16, MaxTrainEpochs = 2, NumRepeats = 1 },
        TrainingPreset.Fast => new() { Preset = preset, NetworkDim = 16, NetworkAlpha = 16, MaxTrainEpochs = 6, NumRepeats = 8 },
        TrainingPreset.HighFidelity => new() { Preset = preset, NetworkDim = 64, NetworkAlpha = 64, MaxTrainEpochs = 12, NumRepeats = 10, SaveEveryNEpochs = 2 },
        _ => new() { Preset = TrainingPreset.Balanced },
    };
}
