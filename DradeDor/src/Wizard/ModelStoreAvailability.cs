/*
 * The base-model availability of the running app: the model store probe, pointed at the models
 * folder of the data root chosen now, for the profile the model registry holds.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Models;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Wizard;

/// <summary>Looks for the base model's files in the chosen data root's models folder.</summary>
public sealed class ModelStoreAvailability : IBaseModelAvailability
{
    private readonly IModelStoreProbe _probe;
    private readonly IDataRootStore? _roots;
    private readonly IModelRegistry? _registry;

    public ModelStoreAvailability(IModelStoreProbe probe, IDataRootStore? roots, IModelRegistry? registry)
    {
        ArgumentNullException.ThrowIfNull(probe);
        _probe = probe;
        _roots = roots;
        _registry = registry;
    }

    public IReadOnlyList<ModelArtifactStatus> Inspect() =>
        _roots?.Current is { } layout && _registry is not null
            ? _probe.Inspect(_registry.Profile, layout.ModelsRoot)
            : [];
}
