/*
 * Contract for stopping a worker by its expected process id, reporting a WorkerStopOutcome.
 */
namespace Calletec.Worker.Client;

public interface IWorkerStopper
{
    Task<WorkerStopOutcome> StopAsync(int expectedPid, CancellationToken cancellationToken = default);
}
