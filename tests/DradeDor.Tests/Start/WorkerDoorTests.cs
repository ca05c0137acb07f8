/*
 * Tests how the app's worker stops. A stop signal closes the JobDoor, so jobs sent after it are
 * refused while earlier ones went through, and the worker's shutdown token is cancelled. The
 * draining stop asks every running job to cancel and asks again on a later pass when a cancel
 * throws. The signal registration is passed in as a delegate, so the test keeps the handlers and
 * raises SIGTERM itself, with no real process signal.
 */
using System.Runtime.InteropServices;
using Calletec.Infrastructure.Jobs;
using Calletec.Worker.Hosting;
using DradeDor.Composition;
using DradeDor.Tests.NewLikeness;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Tests.Start;

/// <summary>A worker told to stop takes no new job on the pipe it still serves.</summary>
public sealed class WorkerDoorTests
{
    [Fact]
    public async Task A_stop_signal_shuts_the_door_so_a_job_sent_after_it_is_refused_and_the_worker_ends()
    {
        // The registration delegate stores each handler here and returns a throwaway
        // CancellationTokenSource as its registration.
        var handlers = new Dictionary<PosixSignal, Action<PosixSignalContext>>();
        var door = new AppWorkerEntry.JobDoor();
        var inner = new AnalyzingJobApi();
        // Jobs go through the guarded API, so the door can refuse them before they reach the inner
        // one.
        var served = door.Guard(inner);
        using var shutdown = new CancellationTokenSource();
        // The host factory throws if it is ever asked for the host.
        using var listening = AppWorkerEntry.ListenForStopSignals(
            door, Task.CompletedTask, new RetryingLazy<IHost>(() => throw new InvalidOperationException("no host")), shutdown,
            (signal, handler) => { handlers[signal] = handler; return new CancellationTokenSource(); });
        var ended = new TaskCompletionSource();
        // The worker counts as ended when the shutdown token is cancelled.
        shutdown.Token.Register(() => ended.TrySetResult());
        // This job goes before the signal, so it reaches the inner API.
        await served.SubmitAsync(new JobRequest("caption"));

        handlers[PosixSignal.SIGTERM](new PosixSignalContext(PosixSignal.SIGTERM));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => served.SubmitAsync(new JobRequest("caption")));
        Assert.Equal(AppWorkerEntry.JobDoor.ClosedMessage, refused.Message);
        // The inner API holds only the job sent before the signal.
        Assert.Single(inner.Submitted);
    }

    /// <summary>Lists one running job whose first cancel fails; the second ends it.</summary>
    private sealed class OnceRefusingJobs : IJobService
    {
        /// <summary>
        /// The first Cancel raises Asked to 1 and throws; the second raises it to 2 and returns
        /// true. From then on List reports the job as Cancelled instead of Running.
        /// </summary>
        private readonly JobId _job = JobId.New();
        public int Asked { get; private set; }
        public IReadOnlyList<JobSnapshot> List() =>
            [new JobSnapshot { Id = _job, Kind = "train-pipeline", State = Asked < 2 ? JobState.Running : JobState.Cancelled }];
        public bool Cancel(JobId id) => ++Asked < 2 ? throw new IOException("The journal is busy.") : true;
        public IAsyncEnumerable<JobProgress> WatchProgress(JobId id, CancellationToken cancellationToken = default) => AsyncEnumerable.Empty<JobProgress>();
        public JobId Submit(JobSubmission submission) => throw new NotSupportedException();
        public JobSnapshot GetStatus(JobId id) => throw new NotSupportedException();
        public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_job_whose_cancel_failed_is_asked_again_on_the_next_beat_and_the_drain_ends()
    {
        var jobs = new OnceRefusingJobs();
        using var shutdown = new CancellationTokenSource();

        // The drain retries the cancel that threw; this passes only if it then ends on its own
        // within the 5 seconds given.
        await AppWorkerEntry.StopEveryJobThenEndAsync(
            () => { }, () => Task.FromResult<IJobService?>(jobs), shutdown, TimeSpan.FromSeconds(5));

        // Exactly two cancels: one that failed and one that worked. There is no third once the job
        // lists as Cancelled.
        Assert.Equal(2, jobs.Asked);
    }
}
