/*
 * What asking about a known job found: the state, the worker's live snapshot when it answered,
 * the journal's record of the job when it did not, and how the worker was reached.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;

namespace Calletec.Worker.Client;

public sealed record ReAttachResult(
    ReAttachState State,
    JobSnapshot? Live = null,
    JournalledJob? FromJournal = null,
    WorkerReach Why = WorkerReach.Answered);

public static partial class WorkerClient
{
    /// <summary>True when a classification could not hear from the worker at all.</summary>
    public static bool IsUnanswered(ReAttachResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return result.Why is WorkerReach.NotAnswering or WorkerReach.Silent or WorkerReach.NotAdvertised;
    }
}
