namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// How many workers a RunPod serverless endpoint may scale between, and how long an idle worker
/// may linger before being removed.
/// </summary>
/// <param name="Min">The minimum number of workers kept warm (RunPod's <c>workersMin</c>).</param>
/// <param name="Max">The maximum number of workers that may run at once (RunPod's <c>workersMax</c>).</param>
/// <param name="IdleTimeout">Idle seconds before a worker is removed (RunPod's <c>idleTimeout</c>); <see langword="null"/> if unspecified.</param>
public sealed record RunPodWorkerBounds(
    int Min,
    int Max,
    int? IdleTimeout = null);
