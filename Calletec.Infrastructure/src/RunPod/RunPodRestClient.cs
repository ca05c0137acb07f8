using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Calletec.Core;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Wire envelope emitted by RunPod Public <c>GET /gpuTypes</c>.
/// </summary>
/// <param name="Gpus">Catalog entries in response order.</param>
internal sealed record RunPodGpuListWire(IReadOnlyList<RunPodGpuType> Gpus);

/// <summary>
/// Wire envelope emitted by RunPod Public <c>GET /datacenters</c>.
/// </summary>
/// <param name="DataCenters">Availability-status regions in response order.</param>
internal sealed record RunPodDataCenterListWire(IReadOnlyList<RunPodDataCenter> DataCenters);

/// <summary>
/// Wire envelope emitted by RunPod Public <c>GET /networkvolumes</c>.
/// </summary>
/// <param name="NetworkVolumes">Network volumes in response order.</param>
internal sealed record RunPodNetworkVolumeListWire(IReadOnlyList<RunPodNetworkVolume> NetworkVolumes);

/// <summary>
/// Optional <c>meta</c> envelope on Public REST list responses.
/// </summary>
/// <param name="HasNextPage">True when another page is available.</param>
/// <param name="NextCursor">Cursor for the next page when present.</param>
internal sealed record RunPodPaginationWire(bool? HasNextPage, string? NextCursor);

/// <summary>
/// Wire envelope emitted by RunPod Public REST <c>GET /endpoints</c>.
/// </summary>
/// <param name="Endpoints">Endpoint definitions in response order.</param>
/// <param name="Pagination">Optional pagination metadata.</param>
internal sealed record RunPodEndpointListWire(
    IReadOnlyList<RunPodEndpoint> Endpoints,
    RunPodPaginationWire? Pagination);
