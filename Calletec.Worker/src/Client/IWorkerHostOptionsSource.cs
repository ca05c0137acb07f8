/*
 * Where a process finds the worker it talks to: the one it reaches now, and the one new work goes to.
 */
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Client;

public interface IWorkerHostOptionsSource
{
    WorkerHostOptions Reach();

    Task<WorkerHostOptions> ForNewWorkAsync(CancellationToken cancellationToken);
}
