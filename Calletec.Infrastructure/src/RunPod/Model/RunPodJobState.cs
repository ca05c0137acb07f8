/*
 * Maps the provider's upper-case job and worker status strings onto enums through System.Text.Json
 * member names, so a status reply deserializes straight into a typed value.
 */
namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json.Serialization;

/// <summary>
/// A job's phase inside a live RunPod endpoint, as the provider's status poll reports it
/// (<c>GET /v2/{id}/status/{jobId}</c>) — queued, running, or a terminal outcome. Time
/// before the job starts running is queue for a worker, not the run's length.
/// </summary>
public enum RunPodJobState
{
    /// <summary>
    /// Unknown has no wire name and is the enum's zero value, so a job state that is never assigned
    /// reads as Unknown rather than as any real phase.
    /// </summary>
    Unknown,

    [JsonStringEnumMemberName("IN_QUEUE")]
    InQueue,

    [JsonStringEnumMemberName("IN_PROGRESS")]
    InProgress,

    [JsonStringEnumMemberName("RUNNING")]
    Running,

    /// <summary>
    /// Completed and the three members after it are the terminal outcomes, and InQueue, InProgress
    /// and Running are not.
    /// </summary>
    [JsonStringEnumMemberName("COMPLETED")]
    Completed,

    [JsonStringEnumMemberName("FAILED")]
    Failed,

    [JsonStringEnumMemberName("CANCELLED")]
    Cancelled,

    [JsonStringEnumMemberName("TIMED_OUT")]
    TimedOut,
}

/// <summary>
/// RunPod reports worker activity as an enum, not a count: a new worker shows Initializing
/// until its container, volume, and image are ready, then Running.
/// </summary>
public enum RunPodWorkerStatus
{
    /// <summary>
    /// As with job states, Unknown is the unnamed zero default.
    /// </summary>
    Unknown,

    [JsonStringEnumMemberName("RUNNING")]
    Running,

    [JsonStringEnumMemberName("IDLE")]
    Idle,

    [JsonStringEnumMemberName("INITIALIZING")]
    Initializing,

    [JsonStringEnumMemberName("THROTTLED")]
    Throttled,

    [JsonStringEnumMemberName("UNHEALTHY")]
    Unhealthy,
}
