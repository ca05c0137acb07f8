namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// What bringing a rented endpoint up to take a run resulted in. The no-op outcomes
/// deliberately distinguish a stop that is still asked for from one that is not — the
/// reaper raced in and already released it (rent-first ordering) — and from a target with
/// no viable provisioning key, where release authority is unavailable and nothing is stopped.
/// </summary>
public enum RentedEndpointUnpause
{
    /// <summary>The endpoint is live and a stop is in force until its run completes.</summary>
    Raised,

    /// <summary>The endpoint had already been released before it could be raised.</summary>
    AlreadyReleased,

    /// <summary>No viable provisioning key, so the endpoint cannot be raised and no exposure is recorded.</summary>
    NoAuthority,
}
