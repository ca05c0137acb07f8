/*
 * Maps RunPod's two scaler names to an enum with no Unknown member, so QueueDelay is the default.
 */
namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json.Serialization;

/// <summary>The scaler RunPod uses to decide when to add a worker.</summary>
public enum RunPodScalingType
{
    [JsonStringEnumMemberName("QUEUE_DELAY")]
    QueueDelay,

    [JsonStringEnumMemberName("REQUEST_COUNT")]
    RequestCount,
}
