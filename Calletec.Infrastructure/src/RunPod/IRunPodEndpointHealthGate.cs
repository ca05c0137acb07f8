namespace Calletec.Infrastructure.RunPod;

/// <summary>Makes sure an endpoint is ready to take work before anything is submitted.</summary>
public interface IRunPodEndpointHealthGate
{
    /// <summary>
    /// Defaults are targetMaxWorkers 1 and forceRestore false, so a call with only the endpoint id
    /// asks for the minimum.
    /// </summary>
    Task<EndpointHealthGateResult> EnsureReadyAsync(
        string endpointId,
        int targetMaxWorkers = 1,
        bool forceRestore = false,
        CancellationToken cancellationToken = default);
}
