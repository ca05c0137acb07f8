using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Tests;

/// <summary>A job API that remembers what it was asked, for the pipe tests.</summary>
internal sealed class RecordingJobApi : IJobApi
{
    public List<JobRequest> Submitted { get; } = [];

    public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
    {
        Submitted.Add(request);
        return Task.FromResult(JobId.New());
    }

    public Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult<JobSnapshot?>(new JobSnapshot { Id = id, Kind = "render", State = JobState.Running });

    public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<JobSnapshot>>([]);

    public async IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        yield return new JobProgress { Percent = 50 };
        yield return new JobProgress { Percent = 100, Done = true };
    }

    public Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(true);
}

internal sealed class SwitchWorkload : IWorkerWorkload
{
    public bool Busy { get; set; }

    public bool HoldsUnfinishedWork() => Busy;
}

/// <summary>A job's context that keeps every report.</summary>
internal sealed class RecordingContext(JobRequest request) : IJobContext
{
    public List<JobProgress> Reports { get; } = [];

    public JobId JobId { get; } = JobId.New();

    public JobRequest Request { get; } = request;

    public CancellationToken CancellationToken => CancellationToken.None;

    public JobPause Pause { get; } = new();

    public void Report(JobProgress progress)
    {
        lock (Reports)
            Reports.Add(progress);
    }
}

/// <summary>A process runner that answers each spec from a script of its own, and keeps the specs.</summary>
internal sealed class ScriptedProcessRunner(Func<ProcessSpec, IProgress<ProgressUpdate>?, ProcessResult> answer) : IProcessRunner
{
    public List<ProcessSpec> Specs { get; } = [];

    public Task<ProcessResult> RunAsync(ProcessSpec spec, IProgress<ProgressUpdate>? progress = null, Action<ProcessOutputLine>? onOutput = null, CancellationToken cancellationToken = default)
    {
        Specs.Add(spec);
        var result = answer(spec, progress);
        foreach (var line in result.Output)
            onOutput?.Invoke(line);
        return Task.FromResult(result);
    }

    public static string ValueAfter(ProcessSpec spec, string flag)
        => spec.Arguments[spec.Arguments.ToList().IndexOf(flag) + 1];
}
