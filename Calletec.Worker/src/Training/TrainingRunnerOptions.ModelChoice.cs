/*
 * The model choice a TrainingRunnerOptions carries, apart so the rest of the options builds without it.
 */
using Calletec.Infrastructure.ModelChoice;

namespace Calletec.Worker.Training;

public sealed partial class TrainingRunnerOptions
{
    public IModelChoiceService? ModelChoice { get; init; }
}
