/*
 * Where train-pipeline finds the project of a shipped training set: hydrated under its digest
 * (HydratedTrainingSet), apart so the runner builds while 006's transfer types are out.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Worker.Hydration;

namespace Calletec.Worker.Training;

public sealed partial class TrainingPipelineRunner
{
    static partial void ResolveShippedProject(JobRequest request, string? hydratedRoot, ref string? projectPath)
        => projectPath = HydratedTrainingSet.ResolveProjectPath(request, hydratedRoot);
}
