namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// The rule by which a RunPod serverless endpoint scales its worker count. RunPod uses either a
/// queue delay (the endpoint adds workers once a request has waited this many seconds) or a
/// request count (one additional worker per N queued requests); the two are mutually exclusive,
/// which the <see cref="Type"/> plus matching parameter expresses.
/// </summary>
/// <param name="Type">Which scaler is in effect.</param>
/// <param name="QueueDelay">The queue delay in seconds; set when <see cref="Type"/> is <see cref="RunPodScalingType.QueueDelay"/>.</param>
/// <param name="RequestCount">The number of queued requests per additional worker; set when <see cref="Type"/> is <see cref="RunPodScalingType.RequestCount"/>.</param>
public sealed record RunPodScaling(
    RunPodScalingType Type,
    double? QueueDelay = null,
    int? RequestCount = null)
{
    /// <summary>Scales once a queued request has waited the given amount of seconds.</summary>
    public static RunPodScaling AfterQueueDelay(double seconds) =>
        new(RunPodScalingType.QueueDelay, QueueDelay: seconds);

    /// <summary>Scales one additional worker per the given number of queued requests.</summary>
    public static RunPodScaling PerRequestCount(int requests) =>
        new(RunPodScalingType.RequestCount, RequestCount: requests);
}
