/*
 * Queued is the default value and the state a job is first journaled with.
 */
namespace Calletec.Infrastructure.Jobs;

public enum JobState
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Cancelled
}
