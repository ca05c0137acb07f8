namespace Calletec.Infrastructure.RunPod.Observability;

/// <summary>Plain words for two worker statuses: <c>throttled</c> is the worker that could not start because no card was available, <c>unhealthy</c> the crashing worker — distinct words, never read as one.</summary>
public static class EndpointObservabilityCopy
{
    /// <summary>The words for a throttled worker.</summary>
    public const string Throttled = "A card was not available. Nothing failed.";

    /// <summary>The words for an unhealthy worker.</summary>
    public const string Unhealthy = "This worker is crashing. The endpoint is producing unhealthy workers.";

    /// <summary>Those words for a status that carries them, otherwise <see langword="null"/>.</summary>
    public static string? For(ObservedWorkerStatus status) => status switch
    {
        ObservedWorkerStatus.Throttled => Throttled,
        ObservedWorkerStatus.Unhealthy => Unhealthy,
        _ => null,
    };
}
