/*
 * Bundles per-image analyses, evaluations, dataset readiness and a training resolution.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;

namespace Calletec.Infrastructure.Pipeline;

public sealed record PipelineAnalyzeResult(
    IReadOnlyList<ImageAnalysis> Analyses,
    IReadOnlyList<ImageEvaluation> Evaluations,
    DatasetReadiness Readiness,
    int TrainingResolution)
{
    /// <summary>
    /// Non-positive input becomes 1024; for example 0 gives 1024, while 768 stays 768.
    /// </summary>
    public int TrainingResolution { get; init; } = TrainingResolution > 0 ? TrainingResolution : 1024;
}
