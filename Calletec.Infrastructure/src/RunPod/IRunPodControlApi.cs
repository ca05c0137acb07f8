/*
 * Async client for RunPod's control plane. Catalogue reads cover GPU types and data centres, and
 * the endpoint calls cover create, read, update, worker bounds, delete and worker listing, all
 * keyed by the endpoint id string RunPod returns.
 */
namespace Calletec.Infrastructure.RunPod;

using Model;

/// <summary>RunPod's control plane: GPU types, data centres, endpoints and their workers.</summary>
public interface IRunPodControlApi
{
    Task<IReadOnlyList<RunPodGpuType>> ListGpuTypesAsync(bool includeAvailability = true, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunPodDataCenter>> ListDataCentersAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunPodEndpoint>> ListEndpointsAsync(CancellationToken cancellationToken = default);

    Task<RunPodEndpoint> GetEndpointAsync(string endpointId, CancellationToken cancellationToken = default);

    Task<RunPodEndpoint> CreateEndpointAsync(RunPodCreateEndpoint request, CancellationToken cancellationToken = default);

    Task<RunPodEndpoint> UpdateEndpointAsync(string endpointId, RunPodUpdateEndpoint update, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets only the worker bounds, separate from the general update, and returns the endpoint as
    /// it stands afterwards.
    /// </summary>
    Task<RunPodEndpoint> SetWorkerBoundsAsync(string endpointId, RunPodWorkerBounds workers, CancellationToken cancellationToken = default);

    Task DeleteEndpointAsync(string endpointId, CancellationToken cancellationToken = default);

    Task<RunPodWorkerListing> ListWorkersAsync(string endpointId, CancellationToken cancellationToken = default);
}
