/*
 * Runs the background-worker mode: it derives the lock and pipe, starts a WorkerHost whose job API
 * and workload come from one lazily started host, blocks until the shutdown source is cancelled or
 * the worker's run ends, then tears everything down and returns an exit code. A JobDoor sits
 * between the pipe and the real job API; closing it rejects new submissions but lets status,
 * listing, progress, cancel, pause and resume through. Off Windows, the first stop signal closes
 * the door, waits for warm-up, cancels and drains the jobs within a cap, and then cancels
 * shutdown. On Windows, Ctrl+C cancels shutdown directly, and so does process exit on every
 * platform. A warm-up failure also cancels shutdown and turns the exit code into 1.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

using Calletec.Core.Capabilities;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Composition;

/// <summary>
/// The worker baked into the single self-contained artifact. The same file is the app and the worker,
/// and argv[1] == <c>worker</c> selects this mode. <see cref="Run"/> is the single launch seam: it
/// resolves the profile's lock and pipe, builds the composition root (<see cref="AppHost.Build"/>), and
/// blocks, serving the pipe until asked to stop.
/// </summary>
public static class AppWorkerEntry
{
    /// <summary>
    /// A one-way gate shared by the stop path and the served API: Close only ever sets it, so once
    /// closed it stays closed for the life of the process.
    /// </summary>
    internal sealed class JobDoor
    {
        public JobDoor()
        {
        }

        internal const string ClosedMessage = "The worker is stopping, so it took no new job.";
        /// <summary>
        /// 0 means open and 1 means closed. Volatile reads and writes let pipe threads see a Close
        /// made on the signal thread.
        /// </summary>
        private int _closed;

        internal bool IsClosed => Volatile.Read(ref _closed) != 0;
        internal void Close() => Volatile.Write(ref _closed, 1);

        /// <summary>
        /// The wrapper checks the door on every call, so closing the door after wrapping still
        /// takes effect on the API already handed out.
        /// </summary>
        internal IJobApi Guard(IJobApi inner)
        {
            ArgumentNullException.ThrowIfNull(inner);
            return new Guarded(inner, this);
        }

        /// <summary>
        /// Also implements IExecutionBackend so the inner declaration shows through. When the inner
        /// API is not a backend, the wrapper reports LocalJobApi.Declared instead.
        /// </summary>
        private sealed class Guarded(IJobApi inner, JobDoor door) : IJobApi, IExecutionBackend
        {
            public BackendDeclaration Declaration => (inner as IExecutionBackend)?.Declaration
                ?? LocalJobApi.Declared;
            /// <summary>
            /// Only submission consults the door. A closed door returns a faulted task instead of
            /// throwing, so the exception surfaces where the caller awaits.
            /// </summary>
            public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
                => door.IsClosed
                    ? Task.FromException<JobId>(new InvalidOperationException(ClosedMessage))
                    : inner.SubmitAsync(request, cancellationToken);

            public Task<JobSnapshot> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
                => inner.GetStatusAsync(id, cancellationToken);

            public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
                => inner.ListAsync(cancellationToken);

            public IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, CancellationToken cancellationToken = default)
                => inner.WatchProgressAsync(id, cancellationToken);

            public Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default)
                => inner.CancelAsync(id, cancellationToken);

            public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
                => inner.PauseAsync(id, cancellationToken);

            public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
                => inner.ResumeAsync(id, cancellationToken);
        }
    }

    public const string Verb = "worker";
    /// <summary>
    /// The default cap for the whole stop sequence, covering the wait for the engine and the drain.
    /// </summary>
    internal static readonly TimeSpan StopSignalDrainCap = TimeSpan.FromSeconds(10);
    internal static readonly PosixSignal[] StopSignals =
    [
        PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGQUIT,
    ];

    /// <summary>
    /// Exit code used when another process holds the lock but no worker answers on it.
    /// </summary>
    public const int LockHeldWithoutServing = 75;
    /// <summary>
    /// Pause between relists while draining, unless every pending job ends first.
    /// </summary>
    private static readonly TimeSpan RelistBeat = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan HolderProbeTimeout = TimeSpan.FromSeconds(2);

    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var started = Stopwatch.StartNew();
        // A non-empty --pipe value wins. Otherwise the pipe name is derived from the lock path, so
        // every launch for a profile finds the same pipe.
        var lockPath = AppWorkerComposition.ResolveWorkerLockPath(args);
        var explicitPipe = ValueAfter(args, "--pipe");
        var pipeName = !string.IsNullOrEmpty(explicitPipe) ? explicitPipe : JobRpc.PipeNameFor(lockPath);
        var options = new WorkerHostOptions { PipeName = pipeName, LockPath = lockPath };

        // Off Windows the host's default lifetime would claim the POSIX stop signals this worker
        // listens for itself, so ClaimNoSignals replaces that lifetime.
        Func<IHost> buildWorkerHost = OperatingSystem.IsWindows()
            ? AppHost.Build
            : () => AppHost.BuildWith(ClaimNoSignals);
        // The worker's served API and the stop-signal listener share this one door, so a signal
        // blocks new submissions on the live pipe.
        var door = new JobDoor();
        var worker = TryStartWorker(options, buildWorkerHost, out var host, door);
        // A null worker means it could not start, and the lock-holder probe decides the exit code.
        if (worker is null)
            return LockHeldExitCode(options);

        started.Stop();
        Console.Error.WriteLine(
            $"Worker ready and listening on pipe '{worker.PipeName}' (lock: '{options.LockPath}') " +
            $"after {started.ElapsedMilliseconds} ms.");

        using var shutdown = new CancellationTokenSource();
        var initFailed = 0;
        // Resolving IJobApi on a pool thread forces the host to build and start, without delaying
        // the ready line. On failure, initFailed is set before shutdown is cancelled, so the exit
        // code read after the run returns already sees it.
        var warmUp = Task.Run(() =>
        {
            try
            {
                _ = host.Value.Services.GetRequiredService<IJobApi>();
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref initFailed, 1);
                Console.Error.WriteLine("Worker host initialization failed: " + ex.Message);
                shutdown.Cancel();
            }
        });

        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            // Setting Cancel keeps the process alive so the teardown in the finally blocks still
            // runs.
            e.Cancel = true;
            shutdown.Cancel();
        };
        EventHandler onProcessExit = (_, _) => shutdown.Cancel();
        AppDomain.CurrentDomain.ProcessExit += onProcessExit;
        IDisposable? stopSignals = null;
        if (OperatingSystem.IsWindows())
            Console.CancelKeyPress += onCancel;
        else
            stopSignals = ListenForStopSignals(
                door,
                warmUp,
                host,
                shutdown,
                PosixSignalRegistration.Create);

        // On Windows the worker also watches for the end of the session.
        SessionEndWindow? sessionEnd = OperatingSystem.IsWindows()
            ? SessionEndWindow.TryStart(SessionEndSignal.Process, line => Console.Error.WriteLine(line))
            : null;
        try
        {
            try
            {
                // Blocks the launching thread until the worker's run returns. Cancelling the
                // shutdown token is how every handler asks it to.
                worker.RunUntilShutdownAsync(shutdown.Token).GetAwaiter().GetResult();
                SayHowItEnded(worker, options, Console.Error);
            }
            finally
            {
                // Handlers are removed before teardown so a late signal starts nothing new. A stop
                // sequence already in flight may still reach the disposed source, and
                // StopEveryJobThenEndAsync tolerates that.
                stopSignals?.Dispose();
                Console.CancelKeyPress -= onCancel;
                AppDomain.CurrentDomain.ProcessExit -= onProcessExit;

                // The worker is disposed before the host, so the pipe stops serving before the
                // services behind it go away.
                worker.DisposeAsync().AsTask().GetAwaiter().GetResult();

                // Stops the host only if something already built it, so teardown never builds a
                // host just to stop it.
                if (host.IsValueCreated)
                {
                    var built = host.Value;
                    try
                    {
                        built.StopAsync().GetAwaiter().GetResult();
                    }
                    finally
                    {
                        // Disposal sits in a finally so a throwing StopAsync still releases the
                        // host.
                        built.Dispose();
                    }
                }
            }

            // Only a failed warm-up gives 1. Any other ending, including a signal or idle
            // retirement, gives 0.
            return initFailed != 0 ? 1 : 0;
        }
        finally
        {
            // The session-end window is disposed last, after the worker and host teardown.
            sessionEnd?.Dispose();
        }
    }

    private sealed class Registrations(IDisposable[] registrations) : IDisposable
    {
        public void Dispose()
        {
            foreach (var registration in registrations)
                registration.Dispose();
        }
    }

    /// <summary>
    /// Registers the stop signals so that the first one closes the job door, drains the job engine once
    /// the warm-up has finished, and then asks the worker to stop.
    /// </summary>
    internal static IDisposable ListenForStopSignals(
        JobDoor door,
        Task warmUp,
        RetryingLazy<IHost> host,
        CancellationTokenSource shutdown,
        Func<PosixSignal, Action<PosixSignalContext>, IDisposable> register,
        TimeSpan? cap = null)
    {
        // The engine callback awaits warm-up first, so the drain never races host construction. It
        // yields null when no host value exists, and the drain is then skipped.
        ArgumentNullException.ThrowIfNull(door);
        ArgumentNullException.ThrowIfNull(warmUp);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(shutdown);
        return EndOnStopSignals(
            () => StopEveryJobThenEndAsync(
                door.Close,
                async () =>
                {
                    await warmUp.ConfigureAwait(false);
                    return host.IsValueCreated ? host.Value.Services.GetRequiredService<IJobService>() : null;
                },
                shutdown,
                cap ?? StopSignalDrainCap),
            register);
    }

    /// <summary>
    /// Registers every stop signal through the supplied registration. Only the first signal delivered is
    /// taken (<see cref="PosixSignalContext.Cancel"/>) and starts the supplied stop sequence.
    /// </summary>
    internal static IDisposable EndOnStopSignals(
        Func<Task> stopThenEnd,
        Func<PosixSignal, Action<PosixSignalContext>, IDisposable> register)
    {
        ArgumentNullException.ThrowIfNull(stopThenEnd);
        ArgumentNullException.ThrowIfNull(register);
        // Shared by the handlers of all three signals, so exactly one signal starts the stop
        // sequence. Later signals return without setting Cancel, and the platform's default
        // handling applies to them.
        var seen = 0;
        return new Registrations([
            ..StopSignals.Select(signal => register(signal, context =>
            {
                if (Interlocked.Exchange(ref seen, 1) != 0)
                    return;
                // Suppresses the default termination so the drain gets time to run.
                context.Cancel = true;
                // The work is moved off the signal callback so the handler returns at once.
                _ = Task.Run(stopThenEnd);
            }))]);
    }

    /// <summary>
    /// Closes the job door, waits for the job engine within the cap, cancels and drains every job, and
    /// then asks the worker to stop — whether it drained, failed, or the cap lapsed mid-drain.
    /// </summary>
    internal static async Task StopEveryJobThenEndAsync(
        Action closeTheDoor,
        Func<Task<IJobService?>> engine,
        CancellationTokenSource shutdown,
        TimeSpan cap)
    {
        ArgumentNullException.ThrowIfNull(closeTheDoor);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(shutdown);

        // A single timer covers both waits. With the 10 s cap, a warm-up that takes 7 s leaves
        // about 3 s for draining.
        using var lapse = new CancellationTokenSource(cap);
        try
        {
            try
            {
                try
                {
                    // The door closes before any listing, so no job can slip in after draining
                    // starts without being seen by a later relist.
                    closeTheDoor();
                }
                catch
                {
                    // The drain below goes on even if the door could not be closed.
                }

                // WaitAsync abandons the wait at the cap but does not cancel the engine task
                // itself.
                var jobs = await engine().WaitAsync(lapse.Token).ConfigureAwait(false);
                if (jobs is not null)
                    await StopAndDrainAsync(jobs, lapse.Token).ConfigureAwait(false);
            }
            catch
            {
                // Over the cap or torn down — the stop request in the finally block still follows.
            }
        }
        finally
        {
            try
            {
                // Reached on every path, so the worker is always asked to stop, whether the drain
                // succeeded, failed or ran out of time.
                await shutdown.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // The launch may already have disposed the source.
            }
        }
    }

    /// <summary>
    /// Each beat re-lists the jobs and asks every non-terminal one to cancel, so a job created meanwhile is
    /// caught by the next beat. The drain ends once the workload holds no unfinished work.
    /// </summary>
    private static async Task StopAndDrainAsync(IJobService jobs, CancellationToken lapse)
    {
        // The drain ends when this workload reports no unfinished work. Cancelling jobs alone does
        // not end it.
        var workload = new JobEngineWorkload(jobs);
        // One watch task per job already asked to cancel. A job recorded here is never asked again
        // on later beats.
        var ends = new Dictionary<JobId, Task>();
        while (true)
        {
            foreach (var snapshot in jobs.List())
            {
                if (snapshot.State.IsTerminal() || ends.ContainsKey(snapshot.Id))
                    continue;
                try
                {
                    jobs.Cancel(snapshot.Id);
                }
                catch
                {
                    // The next beat relists it.
                    continue;
                }
                // Starts watching the job right after asking it to cancel, so the beat can wait on
                // that job actually ending.
                ends[snapshot.Id] = EndOfAsync(jobs, snapshot.Id, lapse);
            }

            if (!workload.HoldsUnfinishedWork())
                return;

            // Waits until every pending watch ends or the beat passes, whichever comes first.
            // Watches that have already ended are left out so they cannot satisfy the wait.
            var ending = ends.Values.Where(end => !end.IsCompleted).ToArray();
            var beat = Task.Delay(RelistBeat, lapse);
            // With no job left to end, wait out the beat alone.
            if (ending.Length == 0)
                await Task.WhenAny(beat).ConfigureAwait(false);
            else
                await Task.WhenAny(Task.WhenAll(ending), beat).ConfigureAwait(false);
            // Throws at the cap. The caller catches it and still asks the worker to stop.
            lapse.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Completes when the job's progress watch ends; the progress itself is drained, never inspected.
    /// </summary>
    private static async Task EndOfAsync(IJobService jobs, JobId id, CancellationToken lapse)
    {
        try
        {
            // The watch ends when the job stops reporting progress or when the cap cancels it.
            // Errors are swallowed, so this task always completes successfully and never faults
            // the WhenAll above.
            await foreach (var _ in jobs.WatchProgress(id, lapse).ConfigureAwait(false))
            {
                // drained: only the end of the watch matters
            }
        }
        catch
        {
            // The caller owns the cap around the wait.
        }
    }

    /// <summary>
    /// Writes how the worker ended to the given writer.
    /// </summary>
    internal static void SayHowItEnded(WorkerHost worker, WorkerHostOptions options, TextWriter error)
    {
        ArgumentNullException.ThrowIfNull(worker);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(error);
        // A retired worker reports the idle grace in whole seconds, for example a grace of 30 s
        // prints "30 s".
        if (worker.Retired)
        {
            error.WriteLine(
                $"Worker ended: nothing to do and no client for {options.IdleGrace.TotalSeconds:0} s, or told it may go. " +
                $"Pipe '{worker.PipeName}' closed and lock '{options.LockPath}' released.");
            return;
        }

        // When the worker neither retired nor failed to listen, for instance after a stop signal,
        // nothing is written.
        if (worker.CouldNotListenLine is string reason)
            error.WriteLine(reason);
    }

    internal static WorkerHost? TryStartWorker(
        WorkerHostOptions options,
        Func<IHost> build,
        out RetryingLazy<IHost> host,
        JobDoor? door = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(build);

        // The workload and the served job API both come from the same lazily started host.
        var cell = new RetryingLazy<IHost>(() => StartHost(build));
        host = cell;
        var workload = new JobEngineWorkload(() => cell.Value.Services.GetRequiredService<IJobService>());
        // Without a caller's door, a fresh one still keeps the served API wrapped.
        var served = door ?? new JobDoor();
        return WorkerHost.TryStart(
            () => served.Guard(cell.Value.Services.GetRequiredService<IJobApi>()),
            options,
            workload);
    }

    /// <summary>
    /// Builds the host and starts it, disposing it when starting throws.
    /// </summary>
    internal static IHost StartHost(Func<IHost> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        var built = build();
        try
        {
            built.Start();
        }
        catch
        {
            // A host that fails to start is disposed before the error propagates, so it leaks
            // nothing.
            built.Dispose();
            throw;
        }

        return built;
    }

    private static int LockHeldExitCode(WorkerHostOptions options)
    {
        // A holder that answers within the timeout means a worker is already serving this lock.
        // The probe connection is closed, and exit code 0 tells the launcher it can use that
        // worker.
        var holder = WorkerClient
            .TryConnectAsync(options.LockPath, HolderProbeTimeout)
            .GetAwaiter().GetResult();
        if (holder is not null)
        {
            holder.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return 0;
        }

        // Describes whichever process the lock file advertises, so the message can name its pid
        // and pipe.
        var info = WorkerClient.TryReadInfo(options.LockPath);
        var who = info is null
            ? "no worker is advertised there"
            : $"process {info.Pid} advertises pipe '{info.PipeName}' and did not answer";
        Console.Error.WriteLine(
            $"Another process holds the worker lock '{options.LockPath}' but nothing is serving: {who}. " +
            "No worker can start while that lock is held. End that process, " +
            "then try again.");
        return LockHeldWithoutServing;
    }

    private static string? ValueAfter(string[] args, string flag)
    {
        // The bound stops one short of the end, so a flag given as the last argument yields null.
        // The first occurrence wins.
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], flag, StringComparison.Ordinal))
                return args[i + 1];
        return null;
    }

    /// <summary>
    /// A lifetime that waits for nothing and registers no handlers, so the host never claims Ctrl+C
    /// or POSIX signals.
    /// </summary>
    private sealed class SignalFreeLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    // Replaces the host lifetime so the host claims no process signals; the worker handles them itself.
    internal static void ClaimNoSignals(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // When a single IHostLifetime is resolved, the last registration is the one used, so this
        // replaces any earlier default lifetime.
        services.AddSingleton<IHostLifetime, SignalFreeLifetime>();
    }
}
