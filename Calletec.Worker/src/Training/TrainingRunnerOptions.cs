/*
 * Where training finds its tools and weights on this machine: the trainer checkout, the Python of
 * its environment (and accelerate when one is given), the three model files, and the card it is
 * pinned to. Built fresh per job by the app's composition.
 */
using Calletec.Core.Training;

namespace Calletec.Worker.Training;

public sealed partial class TrainingRunnerOptions
{
    public required IBaseModelCatalogue Models { get; init; }

    /// <summary>accelerate's launcher; null runs the training script with the Python below.</summary>
    public string? AccelerateExecutable { get; init; }

    public required string TrainingPythonExecutable { get; init; }

    /// <summary>The trainer checkout, holding src/musubi_tuner.</summary>
    public string MusubiRoot { get; set; } = string.Empty;

    public string RawModelPath { get; set; } = string.Empty;

    public string VaePath { get; set; } = string.Empty;

    public string TextEncoderPath { get; set; } = string.Empty;

    /// <summary>The CUDA device the run is pinned to; null leaves the choice to the trainer.</summary>
    public int? CudaDevice { get; set; }

    /// <summary>How long one phase may go without finishing.</summary>
    public TimeSpan PhaseDeadline { get; init; } = TimeSpan.FromHours(12);
}
