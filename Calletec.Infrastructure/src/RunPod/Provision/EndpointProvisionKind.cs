namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>Which provisioning reactor a target's endpoint is owned by.</summary>
public enum EndpointProvisionKind
{
    /// <summary>The app creates and owns the endpoint from an image it chose.</summary>
    AppProvisioned,

    /// <summary>The endpoint is one the user deployed from RunPod's Hub and owns; the app references it.</summary>
    HubDeployed,
}
