/*
 * Defines the explicit-content verdict for a generated image and a classifier that never reads the
 * file, answering Clean for every non-blank path.
 */
namespace Calletec.Core.Rendering;

public sealed record NsfwClassification(bool IsFlagged, double Score, string? Reason)
{
    public static NsfwClassification Clean { get; } = new(false, 0.0, null);

    public static NsfwClassification Flag(double score, string reason)
    {
        // Every flag must carry a reason, so a null or blank one throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        return new NsfwClassification(true, score, reason);
    }
}

public sealed class NullOutputNsfwClassifier : IOutputNsfwClassifier
{
    public Task<NsfwClassification> ClassifyAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

        return Task.FromResult(NsfwClassification.Clean);
    }
}
