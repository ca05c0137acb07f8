/*
 * Raised when the worker lock of the current folder is held by a worker of another copy of the
 * app: its process id and whether it is idle or at work.
 */
namespace Calletec.Worker.Client;

public sealed class ForeignWorkerException : InvalidOperationException
{
    public ForeignWorkerException(int pid, ForeignWorkerActivity activity)
        : base($"Another copy of Calletec's worker (process {pid}) holds this folder's worker lock.")
    {
        Pid = pid;
        Activity = activity;
    }

    public int Pid { get; }

    public ForeignWorkerActivity Activity { get; }
}
