/*
 * Holds one image's evaluation as an immutable record set through init accessors, where only Path
 * must be supplied.
 */
using Calletec.Core.Common;

namespace Calletec.Core.Evaluation;

/// <summary>
/// One evaluated image: its path, classification, status, score, criteria and the fix tokens it
/// admits.
/// </summary>
public sealed record ImageEvaluation
{
    /// <summary>The image path exactly as discovered.</summary>
    public required string Path { get; init; }

    /// <summary>The thumbnail of the image, or null where there is none.</summary>
    public string? ThumbPath { get; init; }

    /// <summary>Review classification.</summary>
    public Framing FramingClass { get; init; }

    public EvaluationStatus Status { get; init; }

    public int IdealScore { get; init; }

    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it when the initializer
    /// leaves it out.
    /// </summary>
    public IReadOnlyList<Criterion> Criteria { get; init; } = [];

    /// <summary>Fixes this image admits, by token.</summary>
    public IReadOnlyList<string> AutoFixable { get; init; } = [];

    /// <summary>
    /// Stays false unless the creator sets it.
    /// </summary>
    public bool Include { get; init; }
}
