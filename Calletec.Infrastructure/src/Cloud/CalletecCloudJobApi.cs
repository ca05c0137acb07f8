/*
 * Follows Calletec Cloud jobs that the journal records, without starting any. Every call first
 * resolves the app's JobId to a journal entry through EntryOf. EntryOf scans the journal's
 * in-flight entries and copies each hit into _seen, so a job stays reachable after the journal
 * clears it. Status and watch read the plane through _poll, and StateOf maps the plane's state
 * word to a JobState. A terminal read clears the job from the journal. A cancel clears it only
 * when the plane confirms the cancel.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Calletec.Core.Capabilities;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transport;
using PolyType;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// How the app sees Calletec Cloud jobs. It reads them from the journal, asks the
/// plane after them, cancels them and watches their progress. It starts none itself;
/// that is left to the screens that ask a job's cost first.
///
/// It EXPOSES <see cref="IJobOwnership"/>, so the watcher does not take these jobs
/// for interrupted ones: every job the journal holds, or that this sitting has seen,
/// is claimed. Because it answers from the journal, the app can ask after a job this
/// sitting did not start.
/// </summary>
public sealed class CalletecCloudJobApi : IJobApi, IJobOwnership, IExecutionBackend
{
    /// <summary>
    /// Source of truth for in-flight jobs. Every lookup scans InFlight, and Clear is called once a
    /// job ends or its cancel is confirmed.
    /// </summary>
    private readonly ICalletecCloudJobJournal _journal;
    /// <summary>
    /// Reads and cancels jobs on the plane by the plane's string id. A null read counts as
    /// unanswered: the watch counts it toward the limit, and status reports it as Running with no
    /// progress.
    /// </summary>
    private readonly ICalletecCloudJobPoll _poll;

    /// <summary>
    /// The clock the watch's polling delay runs on.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>
    /// Every job this sitting has seen. <see cref="GetStatusAsync"/> and
    /// <see cref="CancelAsync"/> are still asked of a job after the plane has recorded
    /// that it ended. The journal forgets a job as soon as the app reads that it is
    /// over, so without this the cancel of a job the app knew was running would find
    /// nothing to cancel.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, CalletecCloudJournalEntry> _seen = new();

    public CalletecCloudJobApi(ICalletecCloudJobJournal journal, ICalletecCloudJobPoll poll, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(poll);
        _journal = journal;
        _poll = poll;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// How long the watch waits between reads of the plane.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Consecutive reads the plane left unanswered before the watch stops waiting and
    /// leaves the job to the journal and the app's own next ask. A plane that answers
    /// even once resets the count: this bounds the silence, not the job.
    /// </summary>
    public const int UnansweredReadsLimit = 12;

    /// <summary>
    /// The app's id for a job the plane names, or null where the plane's id is no GUID.
    /// </summary>
    public static JobId? JobIdOf(string planeJobId)
    {
        // Tries the 32-digit "N" form without hyphens first, then any form Guid.TryParse accepts,
        // such as hyphenated. If both fail, the result is null and callers skip that entry.
        if (!Guid.TryParseExact(planeJobId, "N", out var guid)
            && !Guid.TryParse(planeJobId, CultureInfo.InvariantCulture, out guid))
            return null;
        return new JobId(guid);
    }

    /// <summary>
    /// Whether the job is in the journal or has been seen this sitting.
    /// </summary>
    public ValueTask<bool> OwnsAsync(JobId id, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(EntryOf(id) is not null);

    /// <summary>
    /// Every instance hands out the one static Declared object.
    /// </summary>
    public BackendDeclaration Declaration => Declared;

    /// <summary>
    /// What the planner prices a Cloud job against: no cost, no payload ceiling, the
    /// journal's believed duration of a training pipeline as the execution timeout,
    /// and results kept for thirty minutes.
    /// </summary>
    public static BackendDeclaration Declared { get; } = new()
    {
        BackendId = "calletec.cloud",
        Capabilities = new HashSet<Capability> { Capability.TrainAdapter, Capability.RenderImage },
        Cost = BackendCost.PerGeneration(0m),
        Limits = new BackendLimits
        {
            PayloadCeilingBytes = long.MaxValue,
            ExecutionTimeout = CalletecCloudJobJournalKinds.BelievedFor("train-pipeline"),
            ResultExpiry = TimeSpan.FromMinutes(30),
        },
        Privacy = PrivacyPosture.ThirdPartyHostedModel,
    };

    /// <summary>
    /// Always throws, so this class only ever works with jobs already written to the journal.
    /// </summary>
    public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(
            "A Calletec Cloud job is started by New likeness or Scenes, which ask its cost first.");

    /// <summary>
    /// Reads the job from the plane, at once and then every <see cref="PollInterval"/>,
    /// and yields its progress until it ends or the plane has left
    /// <see cref="UnansweredReadsLimit"/> reads in a row unanswered.
    /// </summary>
    public async IAsyncEnumerable<JobProgress> WatchProgressAsync(
        JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // An unknown id ends the stream at once rather than throwing.
        var entry = EntryOf(id);
        if (entry is null)
            yield break;
        var unanswered = 0;
        var first = true;
        // With the limit of 12 and a 2 s interval, the first read has no delay, so a silent plane
        // ends the watch after 12 reads and 11 delays, about 22 seconds.
        while (unanswered < UnansweredReadsLimit)
        {
            // Waits only between reads, on the injected clock. A cancelled token ends the
            // enumeration with an exception rather than a normal finish.
            if (!first)
                await Task.Delay(PollInterval, _clock, cancellationToken).ConfigureAwait(false);
            first = false;
            var read = await _poll.TryReadAsync(entry.JobId, cancellationToken).ConfigureAwait(false);
            if (read is null)
            {
                unanswered++;
                continue;
            }
            unanswered = 0;
            // Clears before yielding, because a consumer that stops after the final item would
            // never resume the enumerator past the yield.
            ForgetIfOver(entry, read);
            // Percent is 100 only on success and 0 otherwise, so a running job never shows partial
            // progress.
            yield return Progress(entry, read);
            if (CalletecCloudJobStates.IsTerminal(read.State))
                yield break;
        }
    }

    /// <summary>
    /// Every job the journal holds as in flight, so a job started in a previous
    /// sitting shows up in the queue rather than only inside the window that started it.
    /// </summary>
    public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
    {
        var snapshots = new List<JobSnapshot>();
        // Reads only the journal and never the plane, so each snapshot has no progress and the
        // Running state that a null read gives.
        foreach (var entry in _journal.InFlight)
        {
            var id = JobIdOf(entry.JobId);
            if (id is null)
                continue;
            // Records the entry so a later status or cancel still finds it after the journal
            // clears it.
            _seen[id.Value] = entry;
            snapshots.Add(Snapshot(id.Value, entry, null));
        }
        return Task.FromResult<IReadOnlyList<JobSnapshot>>(snapshots);
    }

    /// <summary>
    /// Makes one read with no retry. An unanswered read yields a Running snapshot rather than null,
    /// and null is returned only for an unknown id.
    /// </summary>
    public async Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
    {
        var entry = EntryOf(id);
        if (entry is null)
            return null;
        var read = await _poll.TryReadAsync(entry.JobId, cancellationToken).ConfigureAwait(false);
        // The entry stays in _seen, so a later status call on a finished job still answers, from a
        // fresh read.
        ForgetIfOver(entry, read);
        return Snapshot(id, entry, read);
    }

    /// <summary>
    /// The plane owns the cancel, so the entry is forgotten only once the plane has
    /// let go — an answer the client could not hear must not leave a job running
    /// behind a tracker that no longer sees it.
    /// </summary>
    public async Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default)
    {
        var entry = EntryOf(id);
        if (entry is null)
            return false;
        // On false the journal keeps the entry, so the job stays listed and the cancel can be
        // tried again.
        var cancelled = await _poll.TryCancelAsync(entry.JobId, cancellationToken).ConfigureAwait(false);
        if (cancelled)
            _journal.Clear(entry.JobId);
        return cancelled;
    }

    /// <summary>
    /// A Cloud job cannot be paused or resumed, so both answer no.
    /// </summary>
    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <summary>
    /// Always false, like PauseAsync.
    /// </summary>
    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <summary>
    /// The journal is checked first so its current entry replaces any older copy in _seen. Each
    /// call parses every in-flight id, so the cost grows with the journal. Only jobs listed or
    /// looked up earlier are found after they leave the journal.
    /// </summary>
    private CalletecCloudJournalEntry? EntryOf(JobId id)
    {
        foreach (var entry in _journal.InFlight)
        {
            if (JobIdOf(entry.JobId) == id)
            {
                _seen[id] = entry;
                return entry;
            }
        }
        return _seen.TryGetValue(id, out var seen) ? seen : null;
    }

    /// <summary>
    /// An unanswered read never clears anything, so a silent plane leaves the job in the journal.
    /// </summary>
    private void ForgetIfOver(CalletecCloudJournalEntry entry, CalletecCloudJobStartResult? read)
    {
        if (read is not null && CalletecCloudJobStates.IsTerminal(read.State))
            _journal.Clear(entry.JobId);
    }

    private static JobSnapshot Snapshot(
        JobId id, CalletecCloudJournalEntry entry, CalletecCloudJobStartResult? read)
    {
        var state = StateOf(read?.State);
        // Error is set only for Failed, which includes the plane's "unknown" word with its "no
        // record" message. The journal's StartedAt serves as both submit and start time, and start
        // is left null while the job is Queued.
        return new JobSnapshot
        {
            Id = id,
            Kind = entry.Kind,
            State = state,
            Progress = read is null ? null : Progress(entry, read),
            Error = state == JobState.Failed ? EndOf(read) : null,
            SubmittedUtc = entry.StartedAt,
            StartedUtc = state == JobState.Queued ? null : entry.StartedAt,
        };
    }

    /// <summary>
    /// The job's progress as far as the plane's answer tells it: done once it
    /// succeeded, and otherwise the plane's word for where it stands.
    /// </summary>
    private static JobProgress Progress(CalletecCloudJournalEntry entry, CalletecCloudJobStartResult read) =>
        new()
        {
            Phase = entry.Kind,
            Percent = StateOf(read.State) == JobState.Succeeded ? 100 : 0,
            Message = EndOf(read) ?? "Calletec Cloud: " + read.State,
            GpuUtilPercent = read.GpuUtilPercent,
        };

    /// <summary>
    /// Only terminal words give a message. For example, "failed" with reason "timeout" gives
    /// "Calletec Cloud could not finish this job: timeout.", and an empty reason drops the colon
    /// part. A null read or a non-terminal word gives null, so Progress falls back to "Calletec
    /// Cloud: " plus the raw word, such as "Calletec Cloud: queued".
    /// </summary>
    private static string? EndOf(CalletecCloudJobStartResult? read) => read?.State switch
    {
        "failed" => !string.IsNullOrEmpty(read.TerminalReason)
            ? $"Calletec Cloud could not finish this job: {read.TerminalReason}."
            : "Calletec Cloud could not finish this job.",
        "succeeded" => "Calletec Cloud finished this job.",
        "cancelled" => "Calletec Cloud cancelled this job.",
        "unknown" => "Calletec Cloud has no record of this job any more.",
        _ => null,
    };

    /// <summary>
    /// The plane's word for a job's state as a <see cref="JobState"/>: every word for
    /// waiting is Queued, a job the plane has no record of counts as Failed, and any
    /// word not listed, or none, is Running.
    /// </summary>
    public static JobState StateOf(string? state) => state switch
    {
        "held" or "awaiting_inputs"
            or "queued" or "pending"
            or "starting" => JobState.Queued,
        "succeeded" => JobState.Succeeded,
        "failed" or "unknown" => JobState.Failed,
        "cancelled" => JobState.Cancelled,
        _ => JobState.Running,
    };
}
