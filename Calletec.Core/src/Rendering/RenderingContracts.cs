/*
 * Rendering vocabulary: actions and verdicts for duplicate faces, a filter that screens a prompt,
 * an asynchronous classifier for the image at a path, and identity score verdicts.
 */
namespace Calletec.Core.Rendering;

public enum DuplicateFaceAction
{
    None,
    Retry,
    Mark,
}

public enum DuplicateFaceVerdict
{
    Skipped,
    Allowed,
    Hit,
}

public interface IContentFilter
{
    ContentFilterResult Screen(string prompt);
}

public interface IOutputNsfwClassifier
{
    Task<NsfwClassification> ClassifyAsync(string imagePath, CancellationToken cancellationToken = default);
}

public enum IdentityScoreVerdict
{
    Unavailable,
    NoFace,
    Scored,
}

/// <summary>One rendered frame as the frame journal keeps it: the file, its prompt and job, and what was checked of it.</summary>
public sealed record RenderedFrameRecord
{
    public required string Path { get; init; }

    public required string Prompt { get; init; }

    public required string JobId { get; init; }

    public DateTimeOffset CompletedUtc { get; init; }

    /// <summary>Whether the owner must look at the frame before it is shown as finished.</summary>
    public bool NeedsOwnerCheck { get; init; }

    public int? FaceCount { get; init; }

    public IdentityScoreVerdict? IdentityVerdict { get; init; }

    public double? IdentityScore { get; init; }

    /// <summary>The trained version the frame was drawn with.</summary>
    public string? Checkpoint { get; init; }
}
