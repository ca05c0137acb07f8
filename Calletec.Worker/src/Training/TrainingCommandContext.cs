/*
 * Groups the inputs one training command is built from; the resume plan and pinned model files are
 * optional, and the latter is set only through an initializer.
 */
using Calletec.Core.Training;

namespace Calletec.Worker.Training;

public sealed record TrainingCommandContext(
    IBaseModelProfile Profile,
    TrainingSettings Settings,
    ArgvPaths Paths,
    int BlocksToSwap,
    ResumePlan? Resume = null)
{
    public TrainingModelPaths? PinnedModels { get; init; }
}

/// <summary>The three model files a run reads, each a local path.</summary>
public sealed record TrainingModelPaths(string RawDit, string Vae, string TextEncoder);
