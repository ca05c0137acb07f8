/*
 * Exercises the local job API over an in-memory journal. It runs a registered runner with live and
 * journaled progress, refuses unknown kinds, and records a runner's exception. It also pauses,
 * resumes and cancels a real child process, and serves the same API over a named pipe with
 * JSON-RPC. Build wires one JobService and one runner registry behind a LocalJobApi and returns
 * the parts. EndOf polls a job's status until its state is terminal.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Transport;
using StreamJsonRpc;

namespace Calletec.Infrastructure.Tests;

public sealed class JobServiceTests
{
    private static (LocalJobApi Api, JobService Service, InMemoryJobJournal Journal, JobRunnerRegistry Runners) Build()
    {
        var journal = new InMemoryJobJournal();
        var service = new JobService(journal, processRegistry: new JobProcessRegistry());
        var runners = new JobRunnerRegistry();
        return (new LocalJobApi(service, runners), service, journal, runners);
    }

    private static async Task<JobSnapshot> EndOf(IJobApi api, JobId id)
    {
        // 200 polls at 50 ms give a job about ten seconds before TimeoutException.
        for (var i = 0; i < 200; i++)
        {
            var snapshot = await api.GetStatusAsync(id);
            if (snapshot is not null && snapshot.State.IsTerminal())
            {
                return snapshot;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("the job did not end");
    }

    [Fact]
    public async Task Submitted_job_runs_its_registered_runner_reports_progress_and_is_journaled()
    {
        var (api, _, journal, runners) = Build();
        // The runner waits on release after step 1, and only the watcher sets it. So step 2 is
        // reported only after the watcher has seen step 1, and both reach the stream.
        var release = new TaskCompletionSource();
        runners.Register("count", async (request, context, token) =>
        {
            context.Report(new JobProgress { Phase = "count", Step = 1, TotalSteps = 2, Percent = 50 });
            // WaitAsync with the job's token lets a cancellation end the wait instead of leaving
            // it blocked.
            await release.Task.WaitAsync(token);
            context.Report(new JobProgress { Phase = "count", Step = 2, TotalSteps = 2, Percent = 100, Message = request.Parameters["what"] });
        });

        var id = await api.SubmitAsync(new JobRequest("count") { Parameters = new Dictionary<string, string> { ["what"] = "sheep" } });
        var seen = new List<JobProgress>();
        var watching = Task.Run(async () =>
        {
            await foreach (var progress in api.WatchProgressAsync(id))
            {
                seen.Add(progress);
                if (progress.Step == 1)
                {
                    release.TrySetResult();
                }
            }
        });

        var end = await EndOf(api, id);
        // The watch stream completes once the job has ended; the ten-second limit keeps a stream
        // that never completes from stalling the test.
        await watching.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(JobState.Succeeded, end.State);
        Assert.Equal("sheep", end.Progress?.Message);
        Assert.Contains(seen, progress => progress.Step == 1);
        Assert.Contains(seen, progress => progress.Step == 2);
        Assert.Contains((await api.ListAsync()), job => job.Id == id && job.Kind == "count");
        var history = journal.HistoryOf(id).Value;
        Assert.Equal(JobJournalEntryKind.Submitted, history[0].Kind);
        Assert.Contains(history, entry => entry.State == JobState.Succeeded);
    }

    [Fact]
    public async Task A_kind_without_a_runner_is_refused_and_a_throwing_runner_fails_with_its_message()
    {
        var (api, _, _, runners) = Build();
        // A kind with no registered runner fails at submit time rather than becoming a failed job.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.SubmitAsync(new JobRequest("nobody")));

        runners.Register("breaks", (_, _, _) => throw new InvalidOperationException("the wheel came off"));
        var end = await EndOf(api, await api.SubmitAsync(new JobRequest("breaks")));
        Assert.Equal(JobState.Failed, end.State);
        // The message may be on the snapshot's Error or on its last progress, so either is
        // accepted.
        Assert.Contains("the wheel came off", end.Error ?? end.Progress?.Error);
    }

    [Fact]
    public async Task Pause_stops_the_child_process_resume_continues_it_and_cancel_ends_the_job()
    {
        // The test relies on the sleep command and /proc, so it returns early on Windows.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var (api, _, _, runners) = Build();
        // A separate JobService is built here because the runner must register its process in the
        // same registry the service signals, and the one made inside Build cannot be reached.
        var registry = new JobProcessRegistry();
        var service = new JobService(new InMemoryJobJournal(), processRegistry: registry);
        api = new LocalJobApi(service, runners);
        var started = new TaskCompletionSource<int>();
        runners.Register("sleep", async (_, context, token) =>
        {
            var result = await new ProcessRunner().RunAsync(new ProcessSpec
            {
                FileName = "sleep",
                Arguments = ["30"],
                OnStarted = process =>
                {
                    // Registering the child under the job id is what lets pause, resume and cancel
                    // reach this process.
                    registry.Register(context.JobId, process);
                    started.TrySetResult(process.Id);
                },
            }, cancellationToken: token);
            // A cancelled run becomes OperationCanceledException, so the job ends Cancelled rather
            // than Succeeded.
            if (result.Cancelled)
            {
                throw new OperationCanceledException(token);
            }
        });

        var id = await api.SubmitAsync(new JobRequest("sleep"));
        var pid = await started.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(await api.PauseAsync(id));
        Assert.True(Becomes(pid, stopped: true));
        Assert.True((await api.GetStatusAsync(id))!.Progress!.Paused);
        Assert.False(await api.PauseAsync(id));

        Assert.True(await api.ResumeAsync(id));
        Assert.True(Becomes(pid, stopped: false));

        Assert.True(await api.CancelAsync(id));
        var end = await EndOf(api, id);
        Assert.Equal(JobState.Cancelled, end.State);
        Assert.False(await api.CancelAsync(id));
    }

    [Fact]
    public async Task The_pipe_serves_submit_status_and_progress_to_a_client()
    {
        var (api, _, _, runners) = Build();
        runners.Register("hello", (_, context, _) =>
        {
            context.Report(new JobProgress { Phase = "hello", Percent = 100, Message = "hi" });
            return Task.CompletedTask;
        });
        // A random eight-character suffix keeps the pipe name from clashing with other runs.
        var pipeName = "calletec-test-" + Guid.NewGuid().ToString("N")[..8];
        await using var server = new NamedPipeJobServer(pipeName, api, lockPath: "/tmp/calletec-test.lock");
        server.Start();

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        // JobRpc.CreateHandler supplies the message framing the server speaks. IJobApi and
        // IJobServerIdentity are proxies over the one connection.
        using var rpc = new JsonRpc(JobRpc.CreateHandler(pipe));
        var client = rpc.Attach<IJobApi>();
        var identity = rpc.Attach<IJobServerIdentity>();
        rpc.StartListening();

        var id = await client.SubmitAsync(new JobRequest("hello"));
        var end = await EndOf(client, id);
        Assert.Equal(JobState.Succeeded, end.State);
        Assert.Equal("hi", end.Progress?.Message);
        Assert.Equal("/tmp/calletec-test.lock", await identity.LockPathAsync());

        var replayed = new List<JobProgress>();
        // Watching after the job has ended still yields its recorded progress, then completes.
        await foreach (var progress in client.WatchProgressAsync(id))
        {
            replayed.Add(progress);
        }

        Assert.Contains(replayed, progress => progress.Message == "hi");
    }

    /// <summary>Whether /proc shows the process stopped (or not) within a few seconds.</summary>
    private static bool Becomes(int pid, bool stopped)
    {
        for (var i = 0; i < 100; i++)
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            // In /proc/<pid>/stat the state letter sits two characters after the last ')', which
            // closes the command name, and 'T' means stopped. Polling runs 100 times at 30 ms,
            // about three seconds.
            if ((stat[stat.LastIndexOf(')') + 2] == 'T') == stopped)
            {
                return true;
            }

            Thread.Sleep(30);
        }

        return false;
    }
}
