namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The key control-plane reads (health, workers, job timings) go with: the stored account key, or
/// RUNPOD_API_KEY when none is stored.
/// </summary>
public static class ControlPlaneReadKey
{
    public static RunPodApiKey Resolve(IProviderKeyStore keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var stored = keys.GetRunPod(ProviderKeyKind.Provisioning);
        return stored.HasValue ? stored : RunPodApiKey.FromEnvironment("RUNPOD_API_KEY");
    }
}
