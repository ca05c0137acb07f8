/*
 * Contract that inspects a list of frame paths for a given attempt number and returns
 * DuplicateFaceOutcome results.
 */
using Calletec.Core.Rendering;

namespace Calletec.Worker.Render;

public interface IDuplicateFaceCheck
{
    Task<IReadOnlyList<DuplicateFaceOutcome>> InspectAsync(
        IReadOnlyList<string> framePaths,
        int attempt,
        CancellationToken cancellationToken);
}
