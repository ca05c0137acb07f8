/*
 * Reports whether the required model files are staged, choosing one of two checks from the stored
 * compute intent and the machine's CUDA capability. Both checks are StagedModelPresence over the
 * same data root. One covers the full registry, and the other covers a view with base weights
 * removed. The intent is read on every IsPresent call, so a new answer takes effect without
 * rebuilding this object.
 */
using System.Linq;
using DradeDor.FirstRun;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The presence predicate that completes the decision — not a second path.
/// Whether base weights belong here is answered once: a machine that cannot host CUDA, or an
/// operator who rents the GPU, checks every staged artifact except the base weights; every
/// other case checks everything.</summary>
public sealed class ComputeIntentModelPresence : IModelPresence
{
    private readonly IComputeIntentStore _intent;
    private readonly bool _machineCanHostCuda;
    private readonly StagedModelPresence _everything;
    private readonly StagedModelPresence _whatThisMachineStages;

    public ComputeIntentModelPresence(
        IComputeIntentStore intent,
        IModelRegistry registry,
        IDataRootStore dataRoot,
        bool? machineCanHostCuda = null)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(dataRoot);
        _intent = intent;
        // A supplied value replaces the platform probe, and the result is fixed for this object's
        // lifetime.
        _machineCanHostCuda = machineCanHostCuda ?? LocalGpuPlatform.CanHostCuda;
        _everything = new StagedModelPresence(registry, dataRoot);
        // The filtered view copies the registry's artifact list once, at construction.
        _whatThisMachineStages = new StagedModelPresence(new WithoutBaseWeights(registry), dataRoot);
    }

    /// <summary>What this predicate observed about the machine, for a caller that must not
    /// probe a second time.</summary>
    internal bool MachineCanHostCuda => _machineCanHostCuda;

    public bool IsPresent => SkipsBaseWeightsHere(_intent.Current, _machineCanHostCuda)
        ? _whatThisMachineStages.IsPresent
        : _everything.IsPresent;

    /// <summary>True exactly when base weights do not belong to THIS machine's setup: a machine
    /// that cannot host CUDA, or an operator who chose to rent the GPU.</summary>
    internal static bool SkipsBaseWeightsHere(ComputeIntent intent, bool machineCanHostCuda)
        => !machineCanHostCuda || intent == ComputeIntent.RentedGpu;

    /// <summary>The host's own vocabulary minus the base weights — every other staged artifact,
    /// presence rules and the exact-bytes level included; never a reimplementation of them.</summary>
    private sealed class WithoutBaseWeights(IModelRegistry inner) : IModelRegistry
    {
        public IBaseModelProfile Profile => inner.Profile;

        public IReadOnlyList<ModelArtifactDescriptor> Artifacts { get; } =
            [.. inner.Artifacts.Where(artifact => !BaseWeights.Is(artifact))];

        public bool TryGet(string id, out ModelArtifactDescriptor artifact)
        {
            foreach (var candidate in Artifacts)
            {
                // Lookup uses ordinal ids over the filtered list only, so a base-weight id returns
                // false even though the inner registry holds it.
                if (string.Equals(candidate.Id, id, StringComparison.Ordinal))
                {
                    artifact = candidate;
                    return true;
                }
            }

            artifact = null;
            return false;
        }
    }
}
