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
