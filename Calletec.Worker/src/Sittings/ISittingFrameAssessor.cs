/*
 * Contract that assesses a list of frame paths and returns ImageAnalysis results asynchronously.
 */
using Calletec.Core.Analysis;

namespace Calletec.Worker.Sittings;

public interface ISittingFrameAssessor
{
    Task<IReadOnlyList<ImageAnalysis>> AssessAsync(
        IReadOnlyList<string> framePaths,
        CancellationToken cancellationToken);
}
