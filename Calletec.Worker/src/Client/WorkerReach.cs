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
    /// <summary>The advertised worker is this very process.</summary>
    Own,
    /// <summary>The worker answered but is still working, so it would not go.</summary>
    Update,
}
