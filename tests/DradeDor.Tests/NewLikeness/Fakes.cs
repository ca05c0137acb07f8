/*
 * In-memory pieces for the New likeness tests. One is a data root under a fresh temporary folder.
 * The other is a job API that records every submitted request and, for analyze jobs, writes an
 * analysis result file as the worker does. Status reports Succeeded for any submitted job. The
 * progress stream either ends with one done update or, when Hangs is set, waits until cancelled.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transport;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Tests.NewLikeness;

/// <summary>A data root store holding one root under a temporary folder.</summary>
internal sealed class TempRoot : IDataRootStore, IDisposable
{
    public TempRoot()
    {
        // A GUID in the folder name keeps tests running side by side from sharing a root.
        Folder = Path.Combine(Path.GetTempPath(), "likeness-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Current = DataRootLayout.For(Folder);
    }

    public string Folder { get; }

    public DataRootLayout? Current { get; }

    /// <summary>
    /// Saving is ignored, so Current stays the temporary root.
    /// </summary>
    public void Save(DataRootLayout layout) { }

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so a folder still in use does not fail the
        // run.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// A job API that answers the worker's analyze job the way the worker does: one reading and
/// verdict per path asked for, written to the job's out file. Other kinds succeed with nothing.
/// </summary>
internal sealed class AnalyzingJobApi : IJobApi
{
    /// <summary>
    /// Remembers each request by id so GetStatusAsync can report its kind; an id that was never
    /// submitted has no entry.
    /// </summary>
    private readonly Dictionary<JobId, JobRequest> _jobs = [];

    public List<JobRequest> Submitted { get; } = [];

    /// <summary>When set, the progress stream waits for cancellation, as a read the person stops.</summary>
    public bool Hangs { get; init; }

    public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
    {
        var id = JobId.New();
        _jobs[id] = request;
        Submitted.Add(request);
        // When Hangs is set, no result file is written, matching a read that never finishes.
        if (request.Kind == "analyze" && !Hangs)
        {
            // Paths arrive newline-joined in the paths parameter. Each path yields one 1024-square
            // single-face reading and its person evaluation at 1024.
            var paths = request.Parameters["paths"].Split('\n');
            var analyses = paths.Select(path => new ImageAnalysis
            {
                Path = path, Ok = true, Width = 1024, Height = 1024, ShortSide = 1024, Format = "JPEG",
                Sharpness = 200, FaceCount = 1, FaceW = 300, FaceH = 300, FaceX = 362, FaceY = 200,
            }).ToList();
            var evaluations = analyses.Select(a => ImageEvaluator.Evaluate(a, SubjectClass.Person, 1024)).ToList();
            var result = new PipelineAnalyzeResult(analyses, evaluations, new DatasetReadiness(), 1024);
            // The result is written to the path in the out parameter with EvaluationJson.Options,
            // and the caller reads it from there.
            File.WriteAllText(request.Parameters["out"], JsonSerializer.Serialize(result, EvaluationJson.Options));
        }
        return Task.FromResult(id);
    }

    public Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult<JobSnapshot?>(new JobSnapshot { Id = id, Kind = _jobs[id].Kind, State = JobState.Succeeded });

    public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<JobSnapshot>>([]);

    public async IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (Hangs)
        {
            // Waits until the token is cancelled; the cancellation then ends the stream with an
            // exception.
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }
        // Yielding makes even the normal stream finish asynchronously before its single done
        // update.
        await Task.Yield();
        yield return new JobProgress { Percent = 100, Done = true };
    }

    public Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(true);
}
