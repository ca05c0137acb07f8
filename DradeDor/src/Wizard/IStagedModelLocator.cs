/*
 * Finds a model the registry names where it was staged under the models root of the chosen data
 * root, when it is there. Optional models (the expression and face-quality reads, the identity
 * and age evidence) are only asked for when staged.
 */
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Models;

namespace DradeDor.Wizard;

/// <summary>Where a registry model is staged on this computer.</summary>
public interface IStagedModelLocator
{
    /// <summary>The staged file of <paramref name="artifactId"/>, or null when it is not there.</summary>
    public string? PathIfStaged(string artifactId);
}

/// <summary>Looks a registry artifact up under the current data root's models root.</summary>
public sealed class StagedModelLocator : IStagedModelLocator
{
    private readonly IModelRegistry _registry;
    private readonly IDataRootStore _roots;

    public StagedModelLocator(IModelRegistry registry, IDataRootStore roots)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(roots);
        _registry = registry;
        _roots = roots;
    }

    public string? PathIfStaged(string artifactId)
    {
        if (_roots.Current?.ModelsRoot is not { Length: > 0 } models || !_registry.TryGet(artifactId, out var artifact))
        {
            return null;
        }

        var path = ModelHydrator.StagedPath(models, artifact);
        return File.Exists(path) ? path : null;
    }
}
