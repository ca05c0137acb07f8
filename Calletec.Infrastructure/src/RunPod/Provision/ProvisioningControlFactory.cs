namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// Builds a provisioning control API over a given provisioning key — the indirection an app-managed
/// resolver uses so the headroom apply path can authenticate as the victim target's own marked
/// account for one read or mutation without disturbing the active control. The victim's credentials
/// are never surfaced; the factory is the only place that binds a key to provider auth.
/// </summary>
/// <param name="key">The provisioning key an app-managed target's account resolved to at the plan's floor.</param>
public delegate IRunPodControlApi ProvisioningControlFactory(RunPodApiKey key);
