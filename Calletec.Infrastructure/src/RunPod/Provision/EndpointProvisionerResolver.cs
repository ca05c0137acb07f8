/*
 * The app-provisioned endpoints: one serverless endpoint per role, named "calletec-training" and
 * "calletec-rendering". A role's endpoint is found by name; one that has drifted from the plan
 * (image, GPU, places, store, disk) is brought back to it, and a missing one is created from the
 * plan. Creating is sent once; the endpoint starts with no workers up and at most one.
 */
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// Resolves the provisioner for the app-provisioned kind. Both arguments must be non-null, but only
/// the control API is passed on to the provisioner.
/// </summary>
public sealed class EndpointProvisionerResolver : IEndpointProvisionerResolver
{
    public EndpointProvisionKind Kind => EndpointProvisionKind.AppProvisioned;

    public IEndpointProvisioner Resolve(IRunPodControlApi control, IProviderKeyStore keys)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(keys);
        return new AppEndpointProvisioner(control);
    }
}

/// <summary>
/// A role's endpoint name is "calletec-" plus the lower-cased role name, so the Rendering role maps
/// to "calletec-rendering".
/// </summary>
public sealed class AppEndpointProvisioner(IRunPodControlApi control) : IEndpointProvisioner
{
    /// <summary>The name a role's endpoint is made and found under.</summary>
    public static string NameFor(EndpointRole role) => "calletec-" + role.ToString().ToLowerInvariant();

    /// <summary>
    /// This shares EnsureAsync with EnsureExistsAsync, so it returns an endpoint or throws. The
    /// null-forgiving operator only bridges Task&lt;RentedEndpoint&gt; to the nullable result type.
    /// </summary>
    public Task<RentedEndpoint?> TryReuseOrCreateAsync(
        EndpointProvisionRequest request, EndpointRole role, CancellationToken cancellationToken = default) =>
        EnsureAsync(request, role, cancellationToken)!;

    public Task<RentedEndpoint> EnsureExistsAsync(
        EndpointProvisionRequest request, EndpointRole role, CancellationToken cancellationToken = default) =>
        EnsureAsync(request, role, cancellationToken);

    private async Task<RentedEndpoint> EnsureAsync(EndpointProvisionRequest request, EndpointRole role, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var name = NameFor(role);
        // One GPU selection, built from the request's CUDA floor and the role's pools and
        // exclusions, serves both the create call and the drift comparison.
        var gpu = request.Cuda.ToGpuUpdate(request.PoolsFor(role), request.ExcludedTypesFor(role));
        // With no placement, volumes stay null. A new endpoint then gets none, and an existing
        // endpoint's volumes are left as they are.
        var volumes = request.Placement is { } placed ? (IReadOnlyList<string>)[placed.VolumeId] : null;
        // Names are matched ordinally, so case counts. If two endpoints share the name, the first
        // one listed is used.
        var existing = (await control.ListEndpointsAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(endpoint => string.Equals(endpoint.Name, name, StringComparison.Ordinal));
        if (existing is null)
        {
            // A new endpoint runs as a queue with queue-delay scaling of 4 and zero to one
            // workers. The execution timeout is converted to whole milliseconds.
            var created = await control.CreateEndpointAsync(
                new RunPodCreateEndpoint(
                    name,
                    RunPodEndpointType.Queue,
                    new RunPodScaling(RunPodScalingType.QueueDelay, QueueDelay: 4),
                    request.Image,
                    gpu,
                    new RunPodWorkerBounds(0, 1, request.IdleTimeoutSeconds),
                    RunPodFlashBoot.On,
                    request.ContainerDiskGigabytes,
                    Env: null,
                    DataCenterIds: request.DataCenterIds,
                    NetworkVolumes: volumes,
                    TimeoutMilliseconds: (int)RunPodLimits.CalletecExecutionTimeout.TotalMilliseconds,
                    Registry: request.Registry),
                cancellationToken).ConfigureAwait(false);
            return new RentedEndpoint(created.Id, WasCreated: true);
        }

        // Each field is null when it already matches the plan, and null means "leave unchanged".
        // For example, with existing disk 20 and requested 30, only 30 is sent. The fourth field
        // is always null.
        var update = new RunPodUpdateEndpoint(
            string.Equals(existing.Image, request.Image, StringComparison.Ordinal) ? null : request.Image,
            SameGpu(existing.Gpu, gpu) ? null : gpu,
            SameList(existing.DataCenterIds, request.DataCenterIds) ? null : request.DataCenterIds,
            null,
            volumes is null || SameList(existing.NetworkVolumes, volumes) ? null : volumes,
            existing.Disk == request.ContainerDiskGigabytes ? null : request.ContainerDiskGigabytes);
        if (!update.ChangesNothing)
            await control.UpdateEndpointAsync(existing.Id, update, cancellationToken).ConfigureAwait(false);
        // Worker bounds are checked apart from the update. A missing bound or a maximum of 0 is
        // reset to 0..1, and this reset does not mark the endpoint as restored.
        if (existing.Workers is null || existing.Workers.Max < 1)
            await control.SetWorkerBoundsAsync(existing.Id, new RunPodWorkerBounds(0, 1, request.IdleTimeoutSeconds), cancellationToken)
                .ConfigureAwait(false);
        return new RentedEndpoint(existing.Id, WasCreated: false, WasRestored: !update.ChangesNothing);
    }

    /// <summary>
    /// An endpoint with no recorded GPU selection never matches, so the plan's selection is sent.
    /// </summary>
    private static bool SameGpu(RunPodGpuSelection? had, RunPodGpuSelection wanted) =>
        had is not null
        && SameList(had.Pools, wanted.Pools)
        && SameList(had.ExcludedTypes, wanted.ExcludedTypes)
        && string.Equals(had.MinCudaVersion, wanted.MinCudaVersion, StringComparison.Ordinal);

    /// <summary>
    /// Null counts as empty, and order matters while case does not. So ["EU-RO-1"] matches
    /// ["eu-ro-1"], but ["A","B"] does not match ["B","A"].
    /// </summary>
    private static bool SameList(IReadOnlyList<string>? had, IReadOnlyList<string>? wanted) =>
        (had ?? []).SequenceEqual(wanted ?? [], StringComparer.OrdinalIgnoreCase);
}
