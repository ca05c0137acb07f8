/*
 * Says why training can't start on this machine, or null when it can: the trainer's Python, its
 * scripts and the three model files must be there, and the render tools the first pictures need
 * must be ready too.
 */
using Calletec.Worker.Render;

namespace Calletec.Worker.Training;

public interface ITrainingReadiness
{
    Task<string?> WhyNotAsync(CancellationToken cancellationToken = default);
}

public sealed class TrainingReadiness : ITrainingReadiness
{
    public const string ToolsMissingSentence =
        "Training can't start because the training tools on this computer are incomplete. Repair them in Settings, then train again.";

    public const string ModelsMissingSentence =
        "Training can't start because the model files it learns from are not on this computer. Download them in Settings, then train again.";

    private readonly Func<TrainingRunnerOptions> _options;
    private readonly IRenderReadiness? _render;

    public TrainingReadiness(Func<TrainingRunnerOptions> options, IRenderReadiness? render)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _render = render;
    }

    public async Task<string?> WhyNotAsync(CancellationToken cancellationToken = default)
    {
        var options = _options();
        var factory = new MusubiTrainingCommandFactory(options);
        var train = $"{options.Models.Head.Key}_{MusubiTrainingCommandFactory.TrainStep}.py";
        if (!File.Exists(options.TrainingPythonExecutable) || !File.Exists(factory.ScriptPath(train)))
            return ToolsMissingSentence;
        if (!File.Exists(options.RawModelPath) || !File.Exists(options.VaePath) || !File.Exists(options.TextEncoderPath))
            return ModelsMissingSentence;
        if (_render is not null && await _render.WhyNotAsync(cancellationToken).ConfigureAwait(false) is { } renderNot)
            return TrainingOutcomeCopy.RenderToolsIncomplete;
        return null;
    }
}
