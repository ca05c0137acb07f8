namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// How the leave-ready teardown of a rented endpoint fared — what the persistent runs panel shows
/// against the stood-down title.
/// </summary>
public enum RentedEndpointStandDown
{
    /// <summary>RunPod released the rented capacity, which stops it billing.</summary>
    StoodDown,

    /// <summary>Another run still needs the endpoint up, so the refcount guarded it and the endpoint keeps serving that run.</summary>
    StillNeeded,

    /// <summary>The reaper had already released this endpoint, so nothing remained to release.</summary>
    AlreadyReleased,

    /// <summary>No viable provisioning key, so release authority is unavailable and the endpoint is not stopped.</summary>
    NoAuthority,

    /// <summary>RunPod refused to release, and the endpoint was left up rather than left unguarded.</summary>
    ProviderRefused,

    /// <summary>Leave-ready was not opted in, so the endpoint is deliberately left up.</summary>
    LeftReady,
}
