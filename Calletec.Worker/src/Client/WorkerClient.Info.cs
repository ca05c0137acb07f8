/*
 * The part of WorkerClient that needs no connection: reading a worker's advertisement beside its
 * lock, telling whether the advertised process is still that worker, and the owner's refusals for
 * a worker that can't be used.
 */
using System.Diagnostics;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Client;

public static partial class WorkerClient
{
    /// <summary>How long an ask to a worker in another folder waits for an answer.</summary>
    public static readonly TimeSpan AskBound = TimeSpan.FromSeconds(2);

    /// <summary>The worker's advertisement beside its lock, or null.</summary>
    public static WorkerInfo? TryReadInfo(string lockPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockPath);
        return WorkerInfo.TryRead(lockPath);
    }

    /// <summary>Throws the owner's refusal for a worker this user may not reach or that is not ours.</summary>
    public static void ThrowIfRefused(WorkerReach why, int pid)
    {
        if (why == WorkerReach.AccessDenied)
            throw new WorkerAccessDeniedException();
        if (why == WorkerReach.OtherWorker)
            throw new WrongWorkerException(pid);
    }

    /// <summary>
    /// True when the process the advertisement names is gone, or is another process now wearing its id.
    /// </summary>
    public static bool HasOutlivedItsWorker(WorkerInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        try
        {
            using var process = Process.GetProcessById(info.Pid);
            if (process.HasExited)
                return true;
            var started = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            string? path = null;
            try
            {
                path = process.MainModule?.FileName;
            }
            catch (Exception)
            {
                // Another user's process: the start time alone decides.
            }

            return !WorkerIdentity.Matches(info, started, path);
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }
}
