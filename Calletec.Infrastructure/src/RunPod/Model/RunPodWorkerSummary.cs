namespace Calletec.Infrastructure.RunPod.Model;

// Counts of workers of each state.
public sealed record RunPodWorkerSummary(int Running, int Idle, int Initializing, int Throttled, int Unhealthy, int Total);
