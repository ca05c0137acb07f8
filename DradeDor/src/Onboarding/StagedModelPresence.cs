/*
 * The first-run check that the models are staged: every file the setup waits on (a blocking,
 * downloadable artifact of the registry) stands complete, at its expected length, under the models
 * folder of the chosen data root. No data root means nothing is staged.
 */
using Calletec.Infrastructure.Models;
using DradeDor.FirstRun;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Onboarding;

/// <summary>Whether the models the setup waits on are in the models folder.</summary>
public sealed class StagedModelPresence(IModelRegistry registry, IDataRootStore dataRoot) : IModelPresence
{
    private readonly IModelRegistry _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    private readonly IDataRootStore _dataRoot = dataRoot ?? throw new ArgumentNullException(nameof(dataRoot));

    public bool IsPresent
    {
        get
        {
            if (_dataRoot.Current?.ModelsRoot is not { Length: > 0 } models)
            {
                return false;
            }

            foreach (var artifact in _registry.Artifacts)
            {
                if (!artifact.BlocksSetup || !artifact.IsDownloadable)
                {
                    continue;
                }

                var file = new FileInfo(Path.Combine(models, artifact.FileName));
                if (!file.Exists || (artifact.ExpectedLength > 0 && file.Length != artifact.ExpectedLength))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
