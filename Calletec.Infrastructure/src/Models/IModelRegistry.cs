namespace Calletec.Infrastructure.Models;

using Calletec.Core.Training;

/// <summary>
/// Supplies the models and adapters the Schnell profile needs.
///
/// An interface rather than the in-memory registry itself, so a test's stub supplies its own
/// set without reaching a network.
/// </summary>
public interface IModelRegistry
{
    IBaseModelProfile Profile { get; }

    IReadOnlyList<ModelArtifactDescriptor> Artifacts { get; }

    /// <summary>
    /// Try-style lookup by artifact id that returns false for an unknown id; artifact is meaningful
    /// only when it returns true.
    /// </summary>
    bool TryGet(string id, out ModelArtifactDescriptor artifact);
}
