/*
 * The client side of the worker lock: reads a worker's advertisement, connects to its pipe and
 * checks it reached the worker of that lock, and asks an idle worker to go. Every ask is bounded
 * and none throws for a worker that is absent or silent; each says why in a WorkerReach.
 */
using System.Diagnostics;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Client;

public static partial class WorkerClient
{
    /// <summary>
    /// Connects to the worker of <paramref name="lockPath"/>, or null when none answers as that
    /// worker within <paramref name="timeout"/>.
    /// </summary>
    public static async Task<NamedPipeJobClient?> TryConnectAsync(
        string lockPath,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var reached = await ReachAsync(lockPath, timeout, cancellationToken).ConfigureAwait(false);
        return reached.Client;
    }

    /// <summary>
    /// Connects to the worker of <paramref name="lockPath"/>: its advertised pipe, else the pipe the
    /// lock names, and keeps the connection only when the worker says it holds that lock.
    /// </summary>
    public static async Task<WorkerReached> ReachAsync(
        string lockPath,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockPath);
        var info = TryReadInfo(lockPath);
        var pipe = info is { PipeName.Length: > 0 } ? info.PipeName : JobRpc.PipeNameFor(lockPath);
        NamedPipeJobClient? client;
        try
        {
            client = await NamedPipeJobClient.TryConnectAsync(pipe, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            return new WorkerReached(null, WorkerReach.AccessDenied);
        }

        if (client is null)
            return new WorkerReached(null, info is null ? WorkerReach.NotAdvertised : WorkerReach.NotAnswering);

        try
        {
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            bound.CancelAfter(timeout);
            var served = await client.Identity.LockPathAsync(bound.Token).ConfigureAwait(false);
            if (string.Equals(Path.GetFullPath(served), Path.GetFullPath(lockPath), Calletec.Infrastructure.Journal.HostPaths.Comparison))
                return new WorkerReached(client, WorkerReach.Answered);
            await client.DisposeAsync().ConfigureAwait(false);
            return new WorkerReached(null, WorkerReach.OtherWorker);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            return new WorkerReached(null, WorkerReach.Silent);
        }
    }

    /// <summary>
    /// Asks the worker of <paramref name="lockPath"/> to go if it is idle; swallows every failure.
    /// True when it said it goes.
    /// </summary>
    public static async Task<bool> TryRetireIdleWorkerAsync(
        string lockPath,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var retirement = await AskIdleWorkerToRetireAsync(lockPath, timeout, cancellationToken).ConfigureAwait(false);
            return retirement.Retired;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Asks the worker of <paramref name="lockPath"/> to go, and says why it did or did not.</summary>
    public static async Task<WorkerRetirement> AskIdleWorkerToRetireAsync(
        string lockPath,
        TimeSpan bound,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockPath);
        if (TryReadInfo(lockPath) is { } info && info.Pid == Environment.ProcessId)
            return new WorkerRetirement(false, WorkerReach.Own);

        var reached = await ReachAsync(lockPath, bound, cancellationToken).ConfigureAwait(false);
        if (reached.Client is not { } client)
            return new WorkerRetirement(false, reached.Why);

        await using (client.ConfigureAwait(false))
        {
            using var ask = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ask.CancelAfter(bound);
            try
            {
                var retired = await client.Lifetime.RetireAsync(ask.Token).ConfigureAwait(false);
                return new WorkerRetirement(retired, retired ? WorkerReach.Answered : WorkerReach.Update);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return new WorkerRetirement(false, WorkerReach.Silent);
            }
        }
    }
}
