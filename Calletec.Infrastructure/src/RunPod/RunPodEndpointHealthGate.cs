/*
 * Whether an endpoint can take a submission now: it passes when a worker is ready, idle or running,
 * or when the endpoint may raise one (its worker ceiling is at least one). An endpoint paused at a
 * ceiling of zero fails, unless asked to restore it, in which case the ceiling is raised to the
 * target and the gate passes while the worker warms up.
 */
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.RunPod.Observability;

namespace Calletec.Infrastructure.RunPod;

public sealed class RunPodEndpointHealthGate : IRunPodEndpointHealthGate
{
    private readonly IEndpointObservability _observability;
    private readonly IRunPodControlApi _control;

    public RunPodEndpointHealthGate(IEndpointObservability observability, IRunPodControlApi control)
    {
        ArgumentNullException.ThrowIfNull(observability);
        ArgumentNullException.ThrowIfNull(control);
        _observability = observability;
        _control = control;
    }

    public async Task<EndpointHealthGateResult> EnsureReadyAsync(
        string endpointId, int targetMaxWorkers = 1, bool forceRestore = false, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentOutOfRangeException.ThrowIfLessThan(targetMaxWorkers, 1);
        var health = await _observability.ReadHealthAsync(endpointId, cancellationToken).ConfigureAwait(false);
        var workers = health.Workers;
        if (workers.Ready + workers.Idle + workers.Running > 0)
            return new EndpointHealthGateResult(endpointId, Passed: true, WarmUp: false, Listing: null, Reason: "A worker is up.");

        var endpoint = await _control.GetEndpointAsync(endpointId, cancellationToken).ConfigureAwait(false);
        if (endpoint.Workers is { Max: >= 1 })
            return new EndpointHealthGateResult(endpointId, Passed: true, WarmUp: true, Listing: null, Reason: "No worker is up; the endpoint may raise one.");
        if (!forceRestore)
            return new EndpointHealthGateResult(endpointId, Passed: false, WarmUp: false, Listing: null, Reason: "The endpoint is paused at no workers.");

        await _control.SetWorkerBoundsAsync(
            endpointId, new RunPodWorkerBounds(0, targetMaxWorkers, endpoint.Workers?.IdleTimeout), cancellationToken).ConfigureAwait(false);
        return new EndpointHealthGateResult(endpointId, Passed: true, WarmUp: true, Listing: null, Reason: "The paused endpoint was raised.");
    }
}
