namespace Calletec.Infrastructure.RunPod.Observability;

/// <summary>One worker's status as RunPod reports it; <see cref="Unknown"/> for any status the domain does not name.</summary>
public enum ObservedWorkerStatus
{
    Unknown,
    Idle,
    Initializing,
    Ready,
    Running,
    Throttled,
    Unhealthy,
}
