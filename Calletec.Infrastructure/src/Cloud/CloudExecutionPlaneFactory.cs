/*
 * Declares the contracts for running jobs on a cloud provider. A provider exposes its account
 * state, catalogues, balance and endpoint lifecycle, and hands out an execution plane per endpoint
 * id, directly or through the factory delegate. A plane submits JSON input under a job policy,
 * then reads status or cancels by job id.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.Cloud;

public delegate ICloudExecutionPlane CloudExecutionPlaneFactory(string endpointId);

public static class CloudProviderIds
{
    public const string RunPod = "runpod";
    /// <summary>
    /// This is the value OwnKeyRunPodRoad.IsTheRoad compares against, by ordinal match.
    /// </summary>
    public const string Hostinger = "hostinger";
    public const string CalletecSecureCloud = "calletec-secure-cloud";
}

public interface ICloudExecutionPlane
{
    string EndpointId { get; }

    Task<RunPodJobSubmission> SubmitAsync(JsonElement input, RunPodJobPolicy policy, CancellationToken cancellationToken = default);

    Task<RunPodJobStatus> GetStatusAsync(string jobId, CancellationToken cancellationToken = default);

    Task<RunPodJobStatus> CancelAsync(string jobId, CancellationToken cancellationToken = default);
}

public interface ICloudProvider
{
    string Id { get; }

    bool IsAccountConnected { get; }

    Calletec.Core.Capabilities.BackendDeclaration Declaration { get; }

    IGpuCatalogueFeed GpuCatalogue { get; }

    IDataCenterCatalogueFeed DataCentres { get; }

    ICloudExecutionPlane ExecutionFor(string endpointId);

    Calletec.Infrastructure.RunPod.Provision.IRentedEndpointLifecycle EndpointLifecycle { get; }

    Task<decimal> GetAvailableBalanceUsdAsync(CancellationToken cancellationToken = default);
}

public interface ICloudProviderBackendSlot
{
    string ProviderId { get; }
}
