/*
 * Runs a render job end to end over the named pipe. A WorkerHost wraps a LocalJobApi whose only
 * runner is a RenderJobRunner over a child that never exits, and a WorkerClient connects by the
 * lock path. The test submits a job and waits for the child to start. It then checks that
 * unfinished work keeps the worker from retiring. Finally it cancels and follows progress until
 * the stream ends with the job Cancelled.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;
using Calletec.Worker.Render;

namespace Calletec.Worker.Tests;

public sealed class PipeJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-pipejob-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A render child that runs until it is cancelled.</summary>
    private sealed class EndlessChild : IProcessRunner
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's awaiting continuation from running
        /// inline on the child's thread when TrySetResult fires.
        /// </summary>
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<ProcessResult> RunAsync(ProcessSpec spec, IProgress<ProgressUpdate>? progress = null, Action<ProcessOutputLine>? onOutput = null, CancellationToken cancellationToken = default)
        {
            // This single report of 1 of 100 is what the test later finds as a "render" phase at 1
            // percent.
            progress?.Report(new ProgressUpdate(1, 100, "out"));
            Started.TrySetResult();
            try
            {
                // The child waits only for cancellation. Swallowing OperationCanceledException
                // lets it return an ordinary result with exit code -1 instead of faulting.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }

            return new ProcessResult(-1, true, []);
        }
    }

    [Fact]
    public async Task A_render_submitted_over_the_pipe_runs_in_the_worker_reports_progress_and_stops_when_cancelled()
    {
        var child = new EndlessChild();
        var jobs = new JobService();
        var runners = new JobRunnerRegistry(() => [new RenderJobRunner(child, () => new RenderRunnerOptions
        {
            Models = new BaseModelCatalogue([new Krea2Profile()]),
            InferencePythonExecutable = "/usr/bin/python3",
            RenderScript = "/opt/render.py",
            DitPath = "/m/dit",
        }, new GpuLease())]);
        var lockPath = Path.Combine(_dir, "worker.lock");
        await using var host = WorkerHost.TryStart(() => new LocalJobApi(jobs, runners),
            new WorkerHostOptions { LockPath = lockPath, PipeName = JobRpc.PipeNameFor(lockPath) }, new JobEngineWorkload(jobs))!;
        await using var client = (await WorkerClient.TryConnectAsync(lockPath, TimeSpan.FromSeconds(5)))!;

        var id = await client.Api.SubmitAsync(new JobRequest(WorkerJobKinds.Render)
        {
            Parameters = new Dictionary<string, string> { [WorkerParameters.Prompt] = "p", [WorkerParameters.OutDir] = _dir },
        });
        await child.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(new JobEngineWorkload(jobs).HoldsUnfinishedWork());
        // RetireAsync answers false because a job is still running, as HoldsUnfinishedWork has
        // just shown.
        Assert.False(await client.Lifetime.RetireAsync());

        Assert.True(await client.Api.CancelAsync(id));
        var seen = new List<JobProgress>();
        // The watch must end on its own once the job reaches a terminal state. The ten-second
        // token only bounds the wait, and if it fired the loop would throw.
        await foreach (var progress in client.Api.WatchProgressAsync(id).WithCancellation(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token))
            seen.Add(progress);

        Assert.Contains(seen, p => p.Phase == "render" && p.Percent == 1);
        Assert.Equal(JobState.Cancelled, (await client.Api.GetStatusAsync(id))!.State);
        Assert.False(new JobEngineWorkload(jobs).HoldsUnfinishedWork());
    }
}
