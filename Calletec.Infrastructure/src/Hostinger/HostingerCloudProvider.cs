/*
 * Hostinger as a cloud provider: a server in the owner's own Hostinger account runs the work,
 * brought up by its endpoint lifecycle, with an execution plane per runner it brought up. It
 * declares the two capabilities a rented card serves; what the server costs is the owner's
 * Hostinger subscription, so no cost is stated.
 */
using Calletec.Core.Capabilities;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// The provider holds no run state of its own. ExecutionFor looks runners up in the shared
/// HostingerRunnerRegistry, which the endpoint lifecycle fills when it brings a server up. An
/// execution plane can therefore only be had after an acquisition has recorded that server's
/// runner.
/// </summary>
public sealed class HostingerCloudProvider : ICloudProvider
{
    private readonly IHostingerCredentialStore _credentials;
    private readonly HostingerRunnerRegistry _runners;
    private readonly IHostingerAccountApi _account;
    private readonly IHostingerRemoteWithdrawStore? _withdraw;

    /// <summary>
    /// Every collaborator except the withdraw store is required, and a null one throws
    /// ArgumentNullException. The catalogues and the lifecycle are passed through unchanged as
    /// properties.
    /// </summary>
    public HostingerCloudProvider(
        IHostingerCredentialStore credentials,
        HostingerGpuCatalogueFeed gpuCatalogue,
        HostingerDataCenterCatalogueFeed dataCentres,
        HostingerRunnerRegistry runners,
        HostingerEndpointLifecycle endpointLifecycle,
        IHostingerAccountApi account,
        IHostingerRemoteWithdrawStore? withdraw = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(gpuCatalogue);
        ArgumentNullException.ThrowIfNull(dataCentres);
        ArgumentNullException.ThrowIfNull(runners);
        ArgumentNullException.ThrowIfNull(endpointLifecycle);
        ArgumentNullException.ThrowIfNull(account);
        _credentials = credentials;
        GpuCatalogue = gpuCatalogue;
        DataCentres = dataCentres;
        _runners = runners;
        EndpointLifecycle = endpointLifecycle;
        _account = account;
        _withdraw = withdraw;
    }

    /// <summary>What a Hostinger server declares it serves.</summary>
    public static BackendDeclaration Declared { get; } = new()
    {
        BackendId = CloudProviderIds.Hostinger,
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

    public string Id => CloudProviderIds.Hostinger;

    /// <summary>
    /// With a withdraw store that reports withdrawn, the account reads as disconnected even when
    /// setup is complete. With no store, the null comparison is not true, so only setup
    /// completeness counts.
    /// </summary>
    public bool IsAccountConnected => _withdraw?.IsWithdrawn != true && _credentials.IsSetupComplete;

    public BackendDeclaration Declaration => Declared;

    public IGpuCatalogueFeed GpuCatalogue { get; }

    public IDataCenterCatalogueFeed DataCentres { get; }

    public IRentedEndpointLifecycle EndpointLifecycle { get; }

    /// <summary>
    /// A blank id throws ArgumentException, and an id with no recorded runner throws
    /// HostingerException rather than returning null. The client gets the token accessor, not the
    /// token itself, so each of its calls reads whatever token is current then.
    /// </summary>
    public ICloudExecutionPlane ExecutionFor(string endpointId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        return _runners.TryGet(endpointId, out var runner)
            ? new HostingerRunnerClient(endpointId, runner, _credentials.GetApiToken)
            : throw new HostingerException($"No runner is up for '{endpointId}' on Hostinger; acquire its server first.");
    }

    /// <summary>
    /// The balance read is left entirely to the injected account API, whose result or failure is
    /// returned unchanged.
    /// </summary>
    public Task<decimal> GetAvailableBalanceUsdAsync(CancellationToken cancellationToken = default)
        => _account.GetBalanceUsdAsync(cancellationToken);
}
