namespace Calletec.Infrastructure.RunPod.Observability;

/// <summary>RunPod's whole-endpoint job counts from one Health read.</summary>
public sealed record ObservedJobCounts(int Completed, int Failed, int InProgress, int InQueue, int Retried);

/// <summary>RunPod's whole-endpoint worker counts from one Health read, at every status the wire carries.</summary>
public sealed record ObservedWorkerCounts(int Idle, int Initializing, int Ready, int Running, int Throttled, int Unhealthy);
