namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// Why a rented endpoint is, or is not, ready to run a job now. The two probes the run
/// flow actually depends on are the credentials one (RunPod replies 401/403 for a bad key)
/// and the pause state (a running endpoint takes no work).
/// </summary>
public enum RentedEndpointStatus
{
    /// <summary>The endpoint exists, its pause state is flippable, and its credentials are presentable.</summary>
    Ready,

    /// <summary>No provisioning key is present in either tier, so provisioning is unavailable until the user grants one.</summary>
    NoProvisioningKey,

    /// <summary>No restricted credentials are stored for this target.</summary>
    NoRestrictedKey,

    /// <summary>No endpoint or datacenter is configured for this target.</summary>
    NotConfigured,

    /// <summary>The target declines endpoint provisioning and names no pool to place an endpoint into.</summary>
    NoPoolChosen,

    /// <summary>RunPod declined to rent capacity at the requested place — out of stock, or the requested shape unavailable there.</summary>
    PlaceRefused,

    /// <summary>RunPod refused or failed before its verdict on this target's configuration was known.</summary>
    ProviderRefused,

    /// <summary>No restricted-key principal in the configured pool holds what RunPod's serverless submission requires.</summary>
    RestrictedKeyCannotSubmit,

    /// <summary>The provisioning key was refused at a declared provider boundary against the configured endpoint or datacenter.</summary>
    RestrictedKeyRejected,

    /// <summary>The provisioning key is not permitted to create or modify endpoints.</summary>
    ProvisioningKeyNotPermitted,

    /// <summary>The provisioning key was refused by RunPod for another reason.</summary>
    ProvisioningKeyRejected,

    /// <summary>A provisioning request for this target is already in flight.</summary>
    EndpointBusy,
}
