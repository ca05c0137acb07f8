/*
 * What a provisioner is asked to find or make an endpoint from: the plan's image and pools, the
 * CUDA floor, the places the run may go, the container disk, the registry credential, and for an
 * app-run endpoint the restricted key its workers are given. The With* copies narrow one request
 * for one acquire: an idle timeout, a store's placement, the training types under the floor.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

public sealed record EndpointProvisionRequest(
    string Image,
    IReadOnlyList<string> TrainingPools,
    IReadOnlyList<string> RenderingPools,
    CudaConstraint Cuda,
    RunPlaceRule Place,
    int ContainerDiskGigabytes,
    string? Registry = null,
    RunPodApiKey WorkerKey = default,
    int? IdleTimeoutSeconds = null,
    RentedRunPlacement? Placement = null,
    IReadOnlyList<string>? TrainingExclusions = null)
{
    /// <summary>A request for an endpoint an acquire runs work on, its workers given the restricted key.</summary>
    public static EndpointProvisionRequest App(
        RunPodApiKey restrictedKey,
        string image,
        IReadOnlyList<string> trainingPools,
        IReadOnlyList<string> renderingPools,
        CudaConstraint cuda,
        RunPlaceRule place,
        int containerDiskGigabytes,
        string? registry = null) =>
        new(image, trainingPools, renderingPools, cuda, place, containerDiskGigabytes, registry, restrictedKey);

    /// <summary>A request the setup check makes endpoints from.</summary>
    public static EndpointProvisionRequest Provision(
        string image,
        IReadOnlyList<string> trainingPools,
        IReadOnlyList<string> renderingPools,
        CudaConstraint cuda,
        RunPlaceRule place,
        int containerDiskGigabytes,
        string? registry = null) =>
        new(image, trainingPools, renderingPools, cuda, place, containerDiskGigabytes, registry);

    public EndpointProvisionRequest WithIdleTimeout(int seconds) => this with { IdleTimeoutSeconds = seconds };

    public EndpointProvisionRequest WithPlacement(RentedRunPlacement placement) =>
        this with { Placement = placement ?? throw new ArgumentNullException(nameof(placement)) };

    public EndpointProvisionRequest WithTrainingExclusions(IReadOnlyList<string> excludedTypes) =>
        this with { TrainingExclusions = excludedTypes };

    /// <summary>The pools the role's endpoint may use.</summary>
    public IReadOnlyList<string> PoolsFor(EndpointRole role) =>
        role == EndpointRole.Training ? TrainingPools : RenderingPools;

    /// <summary>The GPU types kept off the role's endpoint; null when none are.</summary>
    public IReadOnlyList<string>? ExcludedTypesFor(EndpointRole role) =>
        role == EndpointRole.Training ? TrainingExclusions : null;

    /// <summary>The data centres the endpoint may be in: the store's alone when placed, else the rule's.</summary>
    public IReadOnlyList<string> DataCenterIds =>
        Placement is { } placed ? [placed.DataCentre] : Place.DataCenterIds;
}
