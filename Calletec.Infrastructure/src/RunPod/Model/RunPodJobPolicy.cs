/*
 * Holds the per-job limits sent with a job, where null means unset. Default takes both time limits
 * from RunPodLimits and leaves priority unset, while FromEstimate passes the estimate, a headroom
 * fraction (0.5 if not given), an optional queue buffer and the priority to
 * RunPodJobPolicyCalculator.Calculate.
 */
namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json;
using System.Text.Json.Serialization;

// Per-job execution limits submitted with a serverless /run job.
//   ExecutionTimeout - wall-clock limit while RUNNING
//   Ttl              - lifetime from submission through terminal state (queue + run headroom)
//   LowPriority      - opt-in priority inversion
// Unset fields are null.
public sealed record RunPodJobPolicy(
    TimeSpan? ExecutionTimeout = null,
    TimeSpan? Ttl = null,
    bool? LowPriority = null)
{
    /// <summary>
    /// Built once and shared by all callers; a positional record's properties are init-only, so
    /// other limits come from a with-expression copy, not from changing this one.
    /// </summary>
    public static RunPodJobPolicy Default { get; } = new(
        ExecutionTimeout: RunPodLimits.CalletecExecutionTimeout,
        Ttl: RunPodLimits.CalletecJobTtl,
        LowPriority: null);

    // Workflow-stage form: derive limits from a handler estimate (see RunPodJobPolicyCalculator).
    public static RunPodJobPolicy FromEstimate(
        TimeSpan estimatedDuration,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null)
        => RunPodJobPolicyCalculator.Calculate(estimatedDuration, headroomFraction, queueBuffer, null, lowPriority);
}
