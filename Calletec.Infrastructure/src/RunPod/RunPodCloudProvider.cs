/*
 * RunPod as a cloud provider: the account's catalogues and balance, the endpoint lifecycle, and an
 * execution plane per endpoint over RunPod's data plane. It declares the two capabilities a rented
 * card serves, costed per second and held to RunPod's payload, timeout and result limits.
 */
using System.Text.Json;
using Calletec.Core.Capabilities;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.RunPod.Account;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.RunPod;

public sealed class RunPodCloudProvider : ICloudProvider
{
    private readonly IProviderKeyStore _keys;
    private readonly CloudExecutionPlaneFactory _planes;
    private readonly IRunPodAccountApi _account;

    public RunPodCloudProvider(
        IProviderKeyStore keys,
        GpuCatalogueFeed gpuCatalogue,
        DataCenterCatalogueFeed dataCentres,
        CloudExecutionPlaneFactory planes,
        IRentedEndpointLifecycle endpointLifecycle,
        IRunPodAccountApi account)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(gpuCatalogue);
        ArgumentNullException.ThrowIfNull(dataCentres);
        ArgumentNullException.ThrowIfNull(planes);
        ArgumentNullException.ThrowIfNull(endpointLifecycle);
        ArgumentNullException.ThrowIfNull(account);
        _keys = keys;
        GpuCatalogue = gpuCatalogue;
        DataCentres = dataCentres;
        _planes = planes;
        EndpointLifecycle = endpointLifecycle;
        _account = account;
    }

    public string Id => CloudProviderIds.RunPod;

    /// <summary>
    /// The key store is asked again on every read, and only the provisioning key counts, so the
    /// account shows as connected only while that key is stored.
    /// </summary>
    public bool IsAccountConnected => _keys.GetRunPod(ProviderKeyKind.Provisioning).HasValue;

    /// <summary>
    /// The payload ceiling is the 10 MB /run limit rather than the 20 MB /runsync one, because
    /// SubmitAsync goes through RunAsync. Jobs are cut off at six hours of execution, and a
    /// finished result can be fetched for thirty minutes.
    /// </summary>
    public BackendDeclaration Declaration { get; } = new()
    {
        BackendId = CloudProviderIds.RunPod,
        Capabilities = new HashSet<Capability> { Capability.TrainAdapter, Capability.RenderImage },
        Cost = BackendCost.Unstated,
        Limits = new BackendLimits
        {
            PayloadCeilingBytes = RunPodLimits.MaximumRunPayloadBytes,
            ExecutionTimeout = RunPodLimits.CalletecExecutionTimeout,
            ResultExpiry = RunPodLimits.AsyncResultRetention,
        },
        Privacy = PrivacyPosture.RentedHardwareInTheOwnersAccount,
    };

    public IGpuCatalogueFeed GpuCatalogue { get; }

    public IDataCenterCatalogueFeed DataCentres { get; }

    public IRentedEndpointLifecycle EndpointLifecycle { get; }

    /// <summary>
    /// A null or blank id throws before the factory runs. Each call asks the factory again, so
    /// whether planes are shared depends on the factory.
    /// </summary>
    public ICloudExecutionPlane ExecutionFor(string endpointId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        return _planes(endpointId);
    }

    /// <summary>
    /// The balance is read from the account API on every call. Nothing is cached here, so each
    /// affordability check sees a fresh figure.
    /// </summary>
    public Task<decimal> GetAvailableBalanceUsdAsync(CancellationToken cancellationToken = default) =>
        _account.GetBalanceUsdAsync(cancellationToken);
}

/// <summary>An endpoint's execution plane over RunPod's data plane.</summary>
public sealed class RunPodCloudExecutionPlane(IRunPodDataApi data) : ICloudExecutionPlane
{
    /// <summary>
    /// A null data API throws when the plane is built rather than at the first submission.
    /// </summary>
    private readonly IRunPodDataApi _data = data ?? throw new ArgumentNullException(nameof(data));

    /// <summary>
    /// The id comes from the data API, so a plane serves only the endpoint its data API was made
    /// for.
    /// </summary>
    public string EndpointId => _data.EndpointId;

    /// <summary>
    /// This is an asynchronous submission, so the caller polls GetStatusAsync for the outcome.
    /// </summary>
    public Task<RunPodJobSubmission> SubmitAsync(JsonElement input, RunPodJobPolicy policy, CancellationToken cancellationToken = default) =>
        _data.RunAsync(input, policy, cancellationToken);

    public Task<RunPodJobStatus> GetStatusAsync(string jobId, CancellationToken cancellationToken = default) =>
        _data.GetStatusAsync(jobId, cancellationToken);

    /// <summary>
    /// The call returns the job's status as RunPod reports it after the cancel was asked for.
    /// </summary>
    public Task<RunPodJobStatus> CancelAsync(string jobId, CancellationToken cancellationToken = default) =>
        _data.CancelAsync(jobId, cancellationToken);
}
