/*
 * Turns a handler's estimate into the limits a job is sent with: the execution timeout is the
 * estimate plus its headroom (and any variance bound), and the time-to-live adds the queue
 * buffer on top. Both are held inside RunPod's accepted range.
 */
namespace Calletec.Infrastructure.RunPod.Model;

public static class RunPodJobPolicyCalculator
{
    /// <summary>The queue time a job's time-to-live allows when the caller names none.</summary>
    public static readonly TimeSpan DefaultQueueBuffer = TimeSpan.FromHours(1);

    public static RunPodJobPolicy Calculate(
        TimeSpan estimatedDuration,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        TimeSpan? estimateVarianceBound = null,
        bool? lowPriority = null)
    {
        var estimate = estimatedDuration < TimeSpan.Zero ? TimeSpan.Zero : estimatedDuration;
        var execution = estimate * (1 + Math.Max(0d, headroomFraction)) + (estimateVarianceBound ?? TimeSpan.Zero);
        execution = Clamp(execution, RunPodLimits.MinimumExecutionTimeout, RunPodLimits.MaximumExecutionTimeout);
        var ttl = Clamp(execution + (queueBuffer ?? DefaultQueueBuffer), RunPodLimits.MinimumJobTtl, RunPodLimits.MaximumJobTtl);
        return new RunPodJobPolicy(execution, ttl, lowPriority);
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan minimum, TimeSpan maximum) =>
        value < minimum ? minimum : value > maximum ? maximum : value;
}
