/*
 * Carries one voice job from enqueue to result. WorkerVoiceJobs asks the worker to begin a passage
 * and relays each progress snapshot as a VoiceJobUpdate. It then turns the last snapshot into a
 * VoiceJobResult. The caller's token only reaches the job once it has an id, and it does so
 * through the job service.
 */
namespace DradeDor.Sections.Library.Voice;

using System.Globalization;
using DradeDor.Ceremony.Passage;
using Calletec.Infrastructure.Jobs;
using Calletec.Worker.Client;

/// <summary>What <see cref="IVoiceJobs"/> reports while a voice passage runs: whether it is
/// waiting its turn for the GPU, which sentence of how many it is on, and the estimated
/// seconds left when known.</summary>
public sealed record VoiceJobUpdate(bool Waiting, int Sentence = 0, int Sentences = 0,
    int? EtaSeconds = null);

/// <summary>How a voice passage ended: made, cancelled, or not made and
/// saying why.</summary>
public sealed record VoiceJobResult(bool Done, bool Cancelled, string? Error)
{
    /// <summary>
    /// Defaults to false. Because it is not part of the positional constructor, it can only be set
    /// with an object initializer.
    /// </summary>
    public bool Refused { get; init; }

    /// <summary>Not done: the worker could not be reached, and nothing was made -
    /// the writer is invited to try again.</summary>
    public static VoiceJobResult NoWorker { get; } = new(
        Done: false, Cancelled: false,
        "Calletec could not reach its worker, so nothing was made. Try again.");
}

/// <summary>Drives one voice passage through the worker's shared job system. The worker owns
/// the model and the queue; this adapter is just Voice's window onto them.</summary>
public sealed class WorkerVoiceJobs : IVoiceJobs
{
    private readonly IWorkerLaunchOrAttach _worker;
    private readonly IJobService _jobs;

    public WorkerVoiceJobs(IWorkerLaunchOrAttach worker, IJobService jobs)
    {
        ArgumentNullException.ThrowIfNull(worker);
        ArgumentNullException.ThrowIfNull(jobs);
        _worker = worker;
        _jobs = jobs;
    }

    public async Task<VoiceJobResult> RunAsync(
        JobRequest request, IProgress<VoiceJobUpdate> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(progress);
        // Enqueueing is not interrupted by the caller's token; once the job id exists,
        // cancelling the token cancels that job.
        var id = await _worker.BeginPassageAsync(request, CancellationToken.None).ConfigureAwait(false);
        // The registration is disposed when the method returns, so cancelling after the job has
        // finished never calls Cancel on the job service.
        await using var cancel = cancellationToken.Register(() => _jobs.Cancel(id));
        JobProgress? last = null;
        // Watching ignores the caller's token, so after a cancel the loop keeps reading until the
        // job service ends the stream. The final snapshot can then carry Cancelled.
        await foreach (var snapshot in _jobs.WatchProgress(id, CancellationToken.None).ConfigureAwait(false))
        {
            last = snapshot;
            progress.Report(Read(snapshot));
        }
        // Only the last snapshot decides. Cancelled wins over Error, and Error wins over Done. A
        // stream that produced no snapshot (last is null), or ended with none of these set, maps
        // to NoWorker.
        return last switch
        {
            { Cancelled: true } => new VoiceJobResult(Done: false, Cancelled: true, null),
            { Error: { } error } => new VoiceJobResult(Done: false, Cancelled: false, error),
            { Done: true } => new VoiceJobResult(Done: true, Cancelled: false, null),
            _ => VoiceJobResult.NoWorker,
        };
    }

    /// <summary>
    /// Accepts only a message of exactly three space-separated tokens shaped "N of M": "3 of 12"
    /// gives Sentence 3 and Sentences 12. Any other message, or none, leaves both at 0, while the
    /// waiting flag and the ETA always pass straight through.
    /// </summary>
    internal static VoiceJobUpdate Read(JobProgress snapshot)
    {
        var sentence = 0;
        var sentences = 0;
        if (snapshot.Message is { } message)
        {
            var parts = message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3
                && parts[1] == "of"
                && int.TryParse(
                    parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var at)
                && int.TryParse(
                    parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var of))
            {
                sentence = at;
                sentences = of;
            }
        }
        return new VoiceJobUpdate(
            snapshot.WaitingForGpu, sentence, sentences, snapshot.EtaSeconds);
    }
}
