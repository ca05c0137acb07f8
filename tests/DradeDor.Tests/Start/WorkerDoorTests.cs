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
        var handlers = new Dictionary<PosixSignal, Action<PosixSignalContext>>();
        var door = new AppWorkerEntry.JobDoor();
        var inner = new AnalyzingJobApi();
        var served = door.Guard(inner);
        using var shutdown = new CancellationTokenSource();
        using var listening = AppWorkerEntry.ListenForStopSignals(
            door, Task.CompletedTask, new RetryingLazy<IHost>(() => throw new InvalidOperationException("no host")), shutdown,
            (signal, handler) => { handlers[signal] = handler; return new CancellationTokenSource(); });
        var ended = new TaskCompletionSource();
        shutdown.Token.Register(() => ended.TrySetResult());
        await served.SubmitAsync(new JobRequest("caption"));

        handlers[PosixSignal.SIGTERM](new PosixSignalContext(PosixSignal.SIGTERM));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => served.SubmitAsync(new JobRequest("caption")));
        Assert.Equal(AppWorkerEntry.JobDoor.ClosedMessage, refused.Message);
        Assert.Single(inner.Submitted);
    }
}
