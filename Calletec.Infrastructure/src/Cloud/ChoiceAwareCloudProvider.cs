/*
 * Routes every cloud call, the GPU and data-centre catalogues and the S3 API probe to one of two
 * backends, according to the provider id held in ICloudGpuProviderChoiceStore. Each router reads
 * the choice again on every member access through its Active property, so a changed choice takes
 * effect on the next call without rebuilding anything. An id of exactly "hostinger" selects the
 * _hostinger backend, and any other value selects _runPod. The S3 probe never consults the choice
 * and decides from the data-centre name alone.
 */
namespace Calletec.Infrastructure.Cloud;

using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.RunPod;

/// <summary>
/// The one cloud-provider seam. Delegates to whichever of the two providers the choice names;
/// no per-backend switch outside this class.
/// </summary>
public sealed class ChoiceAwareCloudProvider : ICloudProvider
{
    private readonly ICloudGpuProviderChoiceStore _choice;
    private readonly RunPodCloudProvider _runPod;
    private readonly HostingerCloudProvider _hostinger;

    public ChoiceAwareCloudProvider(
        ICloudGpuProviderChoiceStore choice,
        RunPodCloudProvider runPod,
        HostingerCloudProvider hostinger)
    {
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(runPod);
        ArgumentNullException.ThrowIfNull(hostinger);
        _choice = choice;
        _runPod = runPod;
        _hostinger = hostinger;
    }

    /// <summary>
    /// Each property re-reads the choice, so Id and a later GpuCatalogue call can come from
    /// different backends if the choice changes between them.
    /// </summary>
    public string Id => Active.Id;

    public bool IsAccountConnected => Active.IsAccountConnected;

    public Calletec.Core.Capabilities.BackendDeclaration Declaration => Active.Declaration;

    public IGpuCatalogueFeed GpuCatalogue => Active.GpuCatalogue;

    public IDataCenterCatalogueFeed DataCentres => Active.DataCentres;

    public ICloudExecutionPlane ExecutionFor(string endpointId) => Active.ExecutionFor(endpointId);

    public Calletec.Infrastructure.RunPod.Provision.IRentedEndpointLifecycle EndpointLifecycle =>
        Active.EndpointLifecycle;

    public Task<decimal> GetAvailableBalanceUsdAsync(CancellationToken cancellationToken = default)
        => Active.GetAvailableBalanceUsdAsync(cancellationToken);

    /// <summary>
    /// The comparison is ordinal, so "Hostinger", a null id and any unknown id all fall through to
    /// _runPod.
    /// </summary>
    private ICloudProvider Active => string.Equals(_choice.SelectedProviderId, "hostinger", StringComparison.Ordinal)
        ? _hostinger
        : _runPod;
}

/// <summary>
/// Hands the choose-a-GPU view the same choice-aware catalogue split.
/// </summary>
public sealed class ChoiceAwareGpuCatalogueFeed : IGpuCatalogueFeed
{
    private readonly ICloudGpuProviderChoiceStore _choice;
    private readonly IGpuCatalogueFeed _runPod;
    private readonly IGpuCatalogueFeed _hostinger;

    public ChoiceAwareGpuCatalogueFeed(
        ICloudGpuProviderChoiceStore choice,
        IGpuCatalogueFeed runPod,
        IGpuCatalogueFeed hostinger)
    {
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(runPod);
        ArgumentNullException.ThrowIfNull(hostinger);
        _choice = choice;
        _runPod = runPod;
        _hostinger = hostinger;
    }

    public Task<GpuCatalogueResult> ReadAsync(IReadOnlyList<string>? excludedTypes = null, CancellationToken cancellationToken = default)
        => Active.ReadAsync(excludedTypes, cancellationToken);

    /// <summary>
    /// This repeats the test in ChoiceAwareCloudProvider.Active, so for any one stored choice all
    /// three routers pick the same side.
    /// </summary>
    private IGpuCatalogueFeed Active => string.Equals(_choice.SelectedProviderId, "hostinger", StringComparison.Ordinal)
        ? _hostinger
        : _runPod;
}

/// <summary>
/// Hands the change-data-center view the same choice-aware catalogue split.
/// </summary>
public sealed class ChoiceAwareDataCenterCatalogueFeed : IDataCenterCatalogueFeed
{
    private readonly ICloudGpuProviderChoiceStore _choice;
    /// <summary>
    /// Unlike the GPU router, which accepts any IGpuCatalogueFeed on either side, this one takes
    /// the two concrete feed types.
    /// </summary>
    private readonly DataCenterCatalogueFeed _runPod;
    private readonly HostingerDataCenterCatalogueFeed _hostinger;

    public ChoiceAwareDataCenterCatalogueFeed(
        ICloudGpuProviderChoiceStore choice,
        DataCenterCatalogueFeed runPod,
        HostingerDataCenterCatalogueFeed hostinger)
    {
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(runPod);
        ArgumentNullException.ThrowIfNull(hostinger);
        _choice = choice;
        _runPod = runPod;
        _hostinger = hostinger;
    }

    public Task<DataCenterCatalogueResult> ReadAsync(CancellationToken cancellationToken = default)
        => Active.ReadAsync(cancellationToken);

    private IDataCenterCatalogueFeed Active => string.Equals(_choice.SelectedProviderId, "hostinger", StringComparison.Ordinal)
        ? _hostinger
        : _runPod;
}

/// <summary>
/// Answers whether a data centre serves the S3 API: Hostinger's are taken as served, every
/// other one is probed as RunPod's.
/// </summary>
public sealed class ChoiceAwareS3ApiPresence : IS3ApiPresence
{
    private readonly IS3ApiPresence _runPod;

    public ChoiceAwareS3ApiPresence(IS3ApiPresence runPod)
    {
        ArgumentNullException.ThrowIfNull(runPod);
        _runPod = runPod;
    }

    public Task<S3ApiHostVerdict> ProbeAsync(string dataCentre, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);

        // A name starting with HOSTINGER_ in any letter case, such as hostinger_eu, is answered
        // Served at once without a probe; every other name goes to the wrapped probe.
        return dataCentre.StartsWith("HOSTINGER_", StringComparison.OrdinalIgnoreCase)
            ? Task.FromResult(S3ApiHostVerdict.Served)
            : _runPod.ProbeAsync(dataCentre, cancellationToken);
    }
}
