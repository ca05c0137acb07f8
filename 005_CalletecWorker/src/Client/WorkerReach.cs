/*
 * Lists the outcomes of trying to reach a worker over its pipe.
 */
namespace Calletec.Worker.Client;

public enum WorkerReach
{
    NotAdvertised,
    Answered,
    NotAnswering,
    Silent,
    AccessDenied,
    OtherWorker,
}
