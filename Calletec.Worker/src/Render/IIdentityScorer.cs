/*
 * Scores images against a set of reference photographs, either one image per call or many images
 * in one call.
 */
using Calletec.Core.Rendering;

namespace Calletec.Worker.Render;

public interface IIdentityScorer
{
    Task<IdentityScoreOutcome> ScoreAsync(
        string imagePath,
        IReadOnlyList<string> referencePhotographs,
        CancellationToken cancellationToken);

    /// <summary>
    /// Batch form of ScoreAsync: it takes a list of image paths against the same reference list and
    /// returns a list of outcomes.
    /// </summary>
    Task<IReadOnlyList<IdentityScoreOutcome>> ScoreManyAsync(
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<string> referencePhotographs,
        CancellationToken cancellationToken);
}
