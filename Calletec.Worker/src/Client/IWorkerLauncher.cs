/*
 * Contract for launching a worker, given a pipe name and a lock path.
 */
namespace Calletec.Worker.Client;

public interface IWorkerLauncher
{
    Task LaunchAsync(string pipeName, string lockPath, CancellationToken cancellationToken = default);
}
