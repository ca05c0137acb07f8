/*
 * One running worker: it takes the worker lock, advertises itself beside it, serves the job API
 * on its pipe, and runs until told to stop, until a client tells it it may go while it is idle,
 * or until it has had no client and no unfinished job for the idle grace. Disposing it closes
 * the pipe, removes the advertisement and lets the lock go, in that order.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transport;

namespace Calletec.Worker.Hosting;

public sealed class WorkerHost : IAsyncDisposable, IWorkerLifetime
{
    /// <summary>How often the idle clock is read.</summary>
    private static readonly TimeSpan IdleBeat = TimeSpan.FromMilliseconds(500);

    private readonly WorkerHostOptions _options;
    private readonly IWorkerWorkload _workload;
    private readonly AppInstanceLock _lock;
    private readonly NamedPipeJobServer _server;
    private readonly TaskCompletionSource _retire = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<Exception> _listenFault = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _disposed;

    private WorkerHost(
        Func<IJobApi> api,
        WorkerHostOptions options,
        IWorkerWorkload workload,
        AppInstanceLock held)
    {
        _options = options;
        _workload = workload;
        _lock = held;
        _server = new NamedPipeJobServer(options.PipeName, new LateJobApi(api), this, options.LockPath);
        _server.ListeningFailed += (_, e) => _listenFault.TrySetResult(e.Fault);
    }

    /// <summary>The pipe this worker serves.</summary>
    public string PipeName => _options.PipeName;

    /// <summary>True once the worker ended because it was idle or was told it may go.</summary>
    public bool Retired { get; private set; }

    /// <summary>Why the pipe stopped being served, when listening failed; null otherwise.</summary>
    public string? CouldNotListenLine { get; private set; }

    /// <summary>
    /// Takes the lock and starts serving. Null when another process holds the lock (or it could not
    /// be made), so the caller can ask the holder instead.
    /// </summary>
    public static WorkerHost? TryStart(Func<IJobApi> api, WorkerHostOptions options, IWorkerWorkload workload)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(workload);

        var held = AppInstanceLock.TryAcquire(options.LockPath, out _, line => Console.Error.WriteLine(line));
        if (held is null)
            return null;

        WorkerHost? host = null;
        try
        {
            host = new WorkerHost(api, options, workload, held);
            WorkerInfo.Write(options.LockPath, WorkerInfo.ForCurrentProcess(options.PipeName));
            host._server.Start();
            return host;
        }
        catch
        {
            if (host is not null)
                host.DisposeAsync().AsTask().GetAwaiter().GetResult();
            else
                held.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Serves until <paramref name="shutdown"/> is cancelled, the worker retires, or listening fails.
    /// </summary>
    public async Task RunUntilShutdownAsync(CancellationToken shutdown)
    {
        var idleSince = DateTimeOffset.UtcNow;
        using var beat = new PeriodicTimer(IdleBeat);
        while (!shutdown.IsCancellationRequested)
        {
            if (_retire.Task.IsCompleted)
            {
                Retired = true;
                return;
            }

            if (_listenFault.Task.IsCompleted)
            {
                var fault = await _listenFault.Task.ConfigureAwait(false);
                CouldNotListenLine = $"Worker stopped: it could no longer listen on pipe '{PipeName}' ({fault.GetType().Name}: {fault.Message}).";
                return;
            }

            if (_server.ActiveConnections > 0 || HoldsWork())
                idleSince = DateTimeOffset.UtcNow;
            else if (DateTimeOffset.UtcNow - idleSince >= _options.IdleGrace)
            {
                Retired = true;
                return;
            }

            try
            {
                await Task.WhenAny(beat.WaitForNextTickAsync(shutdown).AsTask(), _retire.Task, _listenFault.Task)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>A client says the worker may go: it does when it holds no unfinished work.</summary>
    public Task<bool> RetireAsync(CancellationToken cancellationToken = default)
    {
        if (HoldsWork())
            return Task.FromResult(false);
        _retire.TrySetResult();
        return Task.FromResult(true);
    }

    private bool HoldsWork()
    {
        try
        {
            return _workload.HoldsUnfinishedWork();
        }
        catch
        {
            // An engine that cannot answer (still starting, or failed to) holds no job.
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try
        {
            await _server.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            try
            {
                File.Delete(WorkerInfo.PathFor(_options.LockPath));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            _lock.Dispose();
        }
    }

    /// <summary>The served API, made on its first call so the pipe answers before the host is built.</summary>
    private sealed class LateJobApi(Func<IJobApi> make) : IJobApi
    {
        private readonly RetryingLazy<IJobApi> _api = new(make);

        public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
            => _api.Value.SubmitAsync(request, cancellationToken);

        public Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
            => _api.Value.GetStatusAsync(id, cancellationToken);

        public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
            => _api.Value.ListAsync(cancellationToken);

        public IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, CancellationToken cancellationToken = default)
            => _api.Value.WatchProgressAsync(id, cancellationToken);

        public Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default)
            => _api.Value.CancelAsync(id, cancellationToken);

        public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
            => _api.Value.PauseAsync(id, cancellationToken);

        public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
            => _api.Value.ResumeAsync(id, cancellationToken);
    }
}
