namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// Resolves which <see cref="IEndpointProvisioner"/> reactor governs this target's
/// endpoints: the app-provisioned reactor when the key sits in its lower blast tier, else the
/// hub-deployed one — and, once that reactor is named, gives it its full authorized control
/// API, so the whole provision/find path can be driven by one injectable caller.
/// </summary>
public interface IEndpointProvisionerResolver
{
    /// <summary>Which kind of provisioning reactor governs this target.</summary>
    EndpointProvisionKind Kind { get; }

    /// <summary>
    /// The provisioning reactor for this target once it is running, given its already-built
    /// control API and the key store that governs where each key's secret is held. For the
    /// app-managed kind this yields the reactor's own reactor over that control API — not
    /// the control instance backing the check being asked, so it holds the full endpoint API.
    /// </summary>
    IEndpointProvisioner Resolve(IRunPodControlApi control, IProviderKeyStore keys);
}
