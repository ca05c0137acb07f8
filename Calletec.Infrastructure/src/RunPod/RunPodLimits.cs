/*
 * The bounds RunPod's serverless endpoints hold a job to, and the values this app asks for within
 * them: the execution timeout and time-to-live a policy may carry, how long an asynchronous
 * result is kept, and how large a request body may be.
 */
namespace Calletec.Infrastructure.RunPod;

public static class RunPodLimits
{
    /// <summary>The shortest execution timeout an endpoint takes.</summary>
    public static readonly TimeSpan MinimumExecutionTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The longest execution timeout an endpoint takes.</summary>
    public static readonly TimeSpan MaximumExecutionTimeout = TimeSpan.FromDays(7);

    /// <summary>The shortest time a job may live, queue included.</summary>
    public static readonly TimeSpan MinimumJobTtl = TimeSpan.FromSeconds(10);

    /// <summary>The longest time a job may live, queue included.</summary>
    public static readonly TimeSpan MaximumJobTtl = TimeSpan.FromDays(7);

    /// <summary>The execution timeout this app's jobs ask for: long enough for a full training.</summary>
    public static readonly TimeSpan CalletecExecutionTimeout = TimeSpan.FromHours(6);

    /// <summary>The time-to-live this app's jobs ask for: the run plus a day in the queue.</summary>
    public static readonly TimeSpan CalletecJobTtl = TimeSpan.FromHours(30);

    /// <summary>How long RunPod keeps an asynchronous job's result after it finishes.</summary>
    public static readonly TimeSpan AsyncResultRetention = TimeSpan.FromMinutes(30);

    /// <summary>The largest body <c>/run</c> accepts.</summary>
    public const int MaximumRunPayloadBytes = 10 * 1024 * 1024;

    /// <summary>The largest body <c>/runsync</c> accepts.</summary>
    public const int MaximumRunSyncPayloadBytes = 20 * 1024 * 1024;

    /// <summary>Whether a request body of <paramref name="bytes"/> fits the submit route.</summary>
    public static bool PayloadFits(long bytes, bool synchronous) =>
        bytes >= 0 && bytes <= (synchronous ? MaximumRunSyncPayloadBytes : MaximumRunPayloadBytes);
}
