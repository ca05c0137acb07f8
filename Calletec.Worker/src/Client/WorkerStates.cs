/*
 * Small enums for a foreign worker's activity, a re-attach result, worker presence and stop
 * outcome; the zero member of each is its default value.
 */
namespace Calletec.Worker.Client;

public enum ForeignWorkerActivity
{
    Unknown = 0,
    Idle = 1,
    Working = 2,
    Busy = Working,
}

public enum ReAttachState
{
    Running = 0,
    FinishedWhileAway = 1,
    WorkerDied = 2,
    Unknown = 3,
    Finished = FinishedWhileAway,
    Missing = WorkerDied,
    NotFound = 4,
    Attached = 5,
    UnreachableOpenStale = 6,
}

public enum WorkerPresence
{
    None = 0,
    Alive = 1,
    Dead = 2,
}

public enum WorkerStopOutcome
{
    Gone = 0,
    NotPermitted = 1,
    Failed = 2,
    Stopped = Gone,
}
