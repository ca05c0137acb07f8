/*
 * Contract a worker queries to learn whether unfinished work is held.
 */
namespace Calletec.Worker.Hosting;

public interface IWorkerWorkload
{
    bool HoldsUnfinishedWork();
}
