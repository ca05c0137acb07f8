/*
 * One photograph the worker repaired or re-examined: the original it stands for, the fresh
 * analysis and evaluation of the copy, and the repair that made it when that is known.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;

namespace DradeDor.Wizard;

/// <summary>A repaired or re-examined photograph and the original it replaces.</summary>
public sealed record FixedImage(string OriginalPath, ImageAnalysis Analysis, ImageEvaluation Evaluation)
{
    /// <summary>The repair that made this copy; null when the pass does not say.</summary>
    public string? Spec { get; init; }
}
