using Calletec.Core.Safeguards;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Removes refused pre-shipping training photographs from the persisted assembly.
/// </summary>
public interface IRefusedPhotographDisposal
{
    /// <summary>
    /// Deletes the refused entries and their exclusive outputs, rewrites the document, and
    /// returns a filesystem error when the removal had to stop.
    /// </summary>
    Task<string?> RemoveRefusedAsync(string documentPath, IReadOnlyList<AgeScreenOutcome> refused, CancellationToken cancellationToken);
}
