/*
 * Tests the worker host's lifetime: one host per lock file, advertising its process id and serving
 * a job API over a pipe named from the lock path, refusing to retire while its workload is busy,
 * retiring on request or after an idle grace, and freeing the lock once disposed.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Tests;

public sealed class WorkerHostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-host-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The pipe name is derived from the lock path, so a client needs only the lock path; grace
    /// defaults to five minutes.
    /// </summary>
    private WorkerHostOptions Options(TimeSpan? grace = null)
    {
        var lockPath = Path.Combine(_dir, "worker.lock");
        return new WorkerHostOptions { LockPath = lockPath, PipeName = JobRpc.PipeNameFor(lockPath), IdleGrace = grace ?? TimeSpan.FromMinutes(5) };
    }

    [Fact]
    public async Task A_started_worker_holds_the_lock_advertises_itself_and_serves_a_client_on_its_pipe()
    {
        var api = new RecordingJobApi();
        var options = Options();
        await using var host = WorkerHost.TryStart(() => api, options, new SwitchWorkload());
        Assert.NotNull(host);
        // A second start on the same lock gets null while the first host holds it.
        Assert.Null(WorkerHost.TryStart(() => api, options, new SwitchWorkload()));
        Assert.Equal(Environment.ProcessId, WorkerClient.TryReadInfo(options.LockPath)?.Pid);

        await using var client = await WorkerClient.TryConnectAsync(options.LockPath, TimeSpan.FromSeconds(5));
        Assert.NotNull(client);
        // The submission crosses the pipe and reaches the recording API with its parameters
        // intact.
        var id = await client.Api.SubmitAsync(new JobRequest("render") { Parameters = new Dictionary<string, string> { ["prompt"] = "a walk" } });
        Assert.NotEqual(default, id);
        Assert.Equal("a walk", Assert.Single(api.Submitted).Parameters["prompt"]);
        var seen = new List<double>();
        await foreach (var progress in client.Api.WatchProgressAsync(id))
            seen.Add(progress.Percent);
        // The watched stream yields 50 then 100 percent and then ends.
        Assert.Equal([50d, 100d], seen);
    }

    [Fact]
    public async Task A_worker_holding_work_will_not_go_and_an_idle_one_retires_and_lets_the_lock_go()
    {
        var options = Options();
        var workload = new SwitchWorkload { Busy = true };
        var host = WorkerHost.TryStart(() => new RecordingJobApi(), options, workload)!;
        await using (host)
        {
            // Started but not awaited, so the host keeps running while the client talks to it.
            var run = host.RunUntilShutdownAsync(CancellationToken.None);
            // Asked from the worker's own process, the client stands aside rather than retire itself.
            Assert.Equal(WorkerReach.Own, (await WorkerClient.AskIdleWorkerToRetireAsync(options.LockPath, TimeSpan.FromSeconds(5))).Why);
            await using (var client = (await WorkerClient.TryConnectAsync(options.LockPath, TimeSpan.FromSeconds(5)))!)
            {
                // A retire request is refused while the workload is busy, and the run keeps going.
                Assert.False(await client.Lifetime.RetireAsync());
                Assert.False(run.IsCompleted);

                workload.Busy = false;
                // Once the workload is idle the same request is accepted.
                Assert.True(await client.Lifetime.RetireAsync());
            }

            await run.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(host.Retired);
        }

        // After disposal no info is advertised and the lock can be taken again.
        Assert.Null(WorkerClient.TryReadInfo(options.LockPath));
        using var free = AppInstanceLock.TryAcquire(options.LockPath, out _);
        Assert.NotNull(free);
    }

    [Fact]
    public async Task A_worker_with_no_client_and_no_work_retires_after_its_grace()
    {
        // With a 300 ms grace, no client and an idle workload, the host retires unasked; the
        // ten-second wait only bounds the test.
        var host = WorkerHost.TryStart(() => new RecordingJobApi(), Options(TimeSpan.FromMilliseconds(300)), new SwitchWorkload())!;
        await using (host)
        {
            await host.RunUntilShutdownAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(host.Retired);
        }
    }

    [Fact]
    public async Task Nothing_answers_for_a_lock_no_worker_holds()
    {
        var options = Options();
        // With no host on the lock, a connect gives null within its timeout and a retire request
        // reports NotAdvertised.
        Assert.Null(await WorkerClient.TryConnectAsync(options.LockPath, TimeSpan.FromMilliseconds(200)));
        Assert.Equal(WorkerReach.NotAdvertised, (await WorkerClient.AskIdleWorkerToRetireAsync(options.LockPath, TimeSpan.FromMilliseconds(200))).Why);
    }
}
