/*
 * Tests WorkerVoiceJobs, which starts a job through the worker launcher and then follows its
 * progress frames from the job service. Each frame becomes a VoiceJobUpdate, and the final frame
 * becomes a VoiceJobResult. The Worker double records each request and returns a fixed id. Jobs
 * replays scripted frames, yielding between them, and records cancels. The tests cover a normal
 * speak run, three endings without success, and cancellation through the caller's token.
 */
using System.Runtime.CompilerServices;
using Calletec.Infrastructure.Jobs;
using Calletec.Worker.Client;
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Tests.Voice;

public sealed class VoiceJobsTests
{
    private sealed class Worker(JobId id) : IWorkerLaunchOrAttach
    {
        public List<JobRequest> Asked { get; } = [];

        public Task<JobId> BeginPassageAsync(JobRequest request, CancellationToken cancellationToken)
        {
            Asked.Add(request);
            return Task.FromResult(id);
        }

        /// <summary>
        /// The overload with shipping progress ignores that progress and forwards to the one that
        /// records the request.
        /// </summary>
        public Task<JobId> BeginPassageAsync(JobRequest request, IProgress<JobProgress>? shipping, CancellationToken cancellationToken) =>
            BeginPassageAsync(request, cancellationToken);

        public Task<ReAttachResult> ClassifyAsync(JobId job, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private sealed class Jobs(params JobProgress[] frames) : IJobService
    {
        public List<JobId> Cancelled { get; } = [];
        public JobId Submit(JobSubmission submission) => throw new NotSupportedException();
        public JobSnapshot GetStatus(JobId id) => throw new NotSupportedException();
        public IReadOnlyList<JobSnapshot> List() => [];
        public bool Cancel(JobId id) { Cancelled.Add(id); return true; }
        public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(false);

        public async IAsyncEnumerable<JobProgress> WatchProgress(JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var frame in frames)
            {
                // Yielding makes each frame arrive on a later continuation, so the consumer
                // receives frames one at a time rather than all at once.
                await Task.Yield();
                yield return frame;
            }
        }
    }

    private sealed class Collect : IProgress<VoiceJobUpdate>
    {
        public List<VoiceJobUpdate> Updates { get; } = [];
        public void Report(VoiceJobUpdate value) => Updates.Add(value);
    }

    [Fact]
    public async Task A_speak_job_reports_its_sentences_and_ends_done()
    {
        var id = new JobId(Guid.NewGuid());
        var worker = new Worker(id);
        // Three frames: "1 of 2" while waiting for the GPU, "2 of 2" with a 3-second ETA, then a
        // Done frame.
        var jobs = new Jobs(
            new JobProgress { Message = "1 of 2", WaitingForGpu = true },
            new JobProgress { Message = "2 of 2", EtaSeconds = 3 },
            new JobProgress { Done = true });
        var seen = new Collect();
        var request = new JobRequest("voice-speak") { Parameters = new Dictionary<string, string> { ["text"] = "Hello there." } };

        var result = await new WorkerVoiceJobs(worker, jobs).RunAsync(request, seen, CancellationToken.None);

        Assert.Equal(new VoiceJobResult(Done: true, Cancelled: false, null), result);
        Assert.Same(request, Assert.Single(worker.Asked));
        // "1 of 2" becomes sentence 1 of 2, while WaitingForGpu and EtaSeconds carry through to
        // the first and last fields.
        Assert.Equal(new VoiceJobUpdate(true, 1, 2, null), seen.Updates[0]);
        Assert.Equal(new VoiceJobUpdate(false, 2, 2, 3), seen.Updates[1]);
    }

    [Fact]
    public async Task The_last_frame_decides_a_failed_cancelled_or_silent_prepare()
    {
        var id = new JobId(Guid.NewGuid());
        // An Error on the last frame gives a failed result that carries that text.
        var failed = await new WorkerVoiceJobs(new Worker(id), new Jobs(new JobProgress { Error = "no sample" }))
            .RunAsync(new JobRequest("voice-prepare"), new Collect(), CancellationToken.None);
        Assert.Equal(new VoiceJobResult(false, false, "no sample"), failed);

        // Cancelled wins over Error: the result is marked cancelled and the error text is dropped.
        var stopped = await new WorkerVoiceJobs(new Worker(id), new Jobs(new JobProgress { Cancelled = true, Error = "stopped" }))
            .RunAsync(new JobRequest("voice-prepare"), new Collect(), CancellationToken.None);
        Assert.Equal(new VoiceJobResult(false, true, null), stopped);

        // No frames at all yield the shared NoWorker result itself, checked by reference.
        var silent = await new WorkerVoiceJobs(new Worker(id), new Jobs())
            .RunAsync(new JobRequest("voice-prepare"), new Collect(), CancellationToken.None);
        Assert.Same(VoiceJobResult.NoWorker, silent);
    }

    [Fact]
    public async Task Cancelling_the_caller_cancels_the_job_on_the_worker()
    {
        var id = new JobId(Guid.NewGuid());
        var jobs = new Jobs(new JobProgress { Message = "1 of 3" }, new JobProgress { Cancelled = true });
        using var cancel = new CancellationTokenSource();
        // Reporting the first update cancels the caller's token, so the run is stopped after the
        // first frame.
        var progress = new Progress(cancel);

        var result = await new WorkerVoiceJobs(new Worker(id), jobs).RunAsync(new JobRequest("voice-speak"), progress, cancel.Token);

        // The caller's cancel is passed on to the job service for the id the worker returned.
        Assert.Equal([id], jobs.Cancelled);
        Assert.True(result.Cancelled);
    }

    private sealed class Progress(CancellationTokenSource cancel) : IProgress<VoiceJobUpdate>
    {
        public void Report(VoiceJobUpdate value) => cancel.Cancel();
    }
}
