/*
 * Declares how a role's rented endpoint is acquired, either at once or against a placement whose
 * credentials are granted later, and how readiness is probed. The probe takes no role.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

public interface IRentedEndpointLifecycle
{
    /// <summary>
    /// The immediate path, which takes only a role and no placement.
    /// </summary>
    Task<RentedEndpointAcquisition> AcquireAsync(EndpointRole role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Acquires the endpoint this role needs, placing a fresh worker only when the credentials deferred from placement time
    /// (and thus the whole provisioning key) are granted only here — the deferred-then-grant acquisition path. Not the
    /// immediate path <see cref="AcquireAsync"/> serves.
    /// </summary>
    Task<RentedEndpointAcquisition> AcquirePlacedAsync(EndpointRole role, RentedRunPlacement placement, CancellationToken cancellationToken = default);

    /// <summary>Reports this role's endpoint readiness — the online probe.</summary>
    Task<RentedEndpointReadiness> CheckAsync(CancellationToken cancellationToken = default);
}
