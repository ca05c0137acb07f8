/*
 * Stops the worker a lock advertises, and only that one: the process must still carry the
 * expected id and be the worker the advertisement describes, else it is left alone and counted
 * gone.
 */
using System.ComponentModel;
using System.Diagnostics;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Client;

public sealed class ProcessWorkerStopper : IWorkerStopper
{
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(10);

    private readonly string _lockPath;

    public ProcessWorkerStopper(string lockPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockPath);
        _lockPath = lockPath;
    }

    public async Task<WorkerStopOutcome> StopAsync(int expectedPid, CancellationToken cancellationToken = default)
    {
        var info = WorkerInfo.TryRead(_lockPath);
        // A lock advertising another process, or none, has no worker of ours left to stop.
        if (info is null || info.Pid != expectedPid || WorkerClient.HasOutlivedItsWorker(info))
            return WorkerStopOutcome.Gone;

        try
        {
            using var process = Process.GetProcessById(expectedPid);
            process.Kill(entireProcessTree: true);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(ExitWait);
            await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            return WorkerStopOutcome.Stopped;
        }
        catch (ArgumentException)
        {
            return WorkerStopOutcome.Gone;
        }
        catch (Win32Exception)
        {
            return WorkerStopOutcome.NotPermitted;
        }
        catch (UnauthorizedAccessException)
        {
            return WorkerStopOutcome.NotPermitted;
        }
        catch (Exception e) when (e is InvalidOperationException or OperationCanceledException)
        {
            return WorkerStopOutcome.Failed;
        }
    }
}
