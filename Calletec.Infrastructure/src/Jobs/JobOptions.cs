/*
 * Settings for the job runtime, which allow four concurrent jobs and 128 queued jobs by default.
 */
namespace Calletec.Infrastructure.Jobs;

public record JobOptions
{
    public int MaximumConcurrentJobs { get; set; } = 4;
    public int QueueCapacity { get; set; } = 128;
}
