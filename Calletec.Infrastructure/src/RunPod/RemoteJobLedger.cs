/*
 * Tracks work handed to one remote GPU endpoint and maps it onto the app's own job identity and
 * states. Record stores a job in memory and appends a submission row with only the key's
 * fingerprint, then a Queued row. Observe swaps in the latest snapshot and journals only state or
 * progress that changed. Recovery runs lazily through EnsureRecovered: Recoverable turns this
 * endpoint's journalled submissions back into jobs, and Settled with EndOf rebuilds a terminal
 * snapshot for each job the journal already shows as ended. Every in-memory map and the recovery
 * flag are guarded by _gate, while journal I/O always happens outside that lock.
 */
using Calletec.Core;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// One job this process submitted to a rented cloud GPU - the slice of it needed to ask about
/// it again, and nothing else. The cloud run was never accepted into
/// <see cref="IJobRunner.Submit"/>: its work is executed remotely and only followed locally, so
/// it has no local command, no output to validate and no worker to cancel. It still has an
/// identity the local runner can publish, its submissions must still survive a restart, and the
/// screen still shows it - <see cref="RemoteJobLedger"/> is what makes those true without the
/// record ever becoming a fake submission.
/// </summary>
/// <param name="RemoteId">
/// What the remote service returned at submission; all it is ever asked about again.
/// </param>
/// <param name="EndpointId">
/// The endpoint the work was handed to. Recovery is scoped to it: a job submitted
/// elsewhere is evidence of another endpoint's key and cannot be followed by this one.
/// </param>
/// <param name="Parameters">
/// Whatever the submission carried besides the endpoint and key - what the app records so
/// a train is told apart from a render. Already scrubbed of secrets.
/// </param>
public sealed record RemoteJob(
    JobId Id,
    string RemoteId,
    string Kind,
    string EndpointId,
    DateTimeOffset SubmittedUtc,
    IReadOnlyDictionary<string, string>? Parameters = null);

/// <summary>
/// The jobs Calletec has handed to a rented GPU, mapped to what the app shows.
///
/// <para>
/// The remote service keeps its own queue, but its identifiers are not ours: a cloud train run
/// produces a run id, a cloud render produces an operation id, and their state vocabularies
/// differ again. The screen, the history and the cancel flow all speak Calletec's
/// <see cref="JobId"/>/<see cref="JobState"/>. The ledger is the join - it hands out the
/// identity, remembers which remote id answers it, and translates what comes back so the caller
/// above never has to know a cloud job existed, let alone what it called itself.
/// </para>
///
/// <para>
/// It is not a <see cref="IJobRunner"/> and must not become one: there is no local command, no
/// output to validate, no worker to cancel, and turning this into a submittable runner would
/// run work locally that was meant to stay remote. What it shares is the screen, so it reduces
/// itself to that.
/// </para>
/// </summary>
public sealed class RemoteJobLedger
{
    /// <summary>
    /// Guards the three dictionaries and every write of _recovered; journal appends and reads are
    /// never made while it is held.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by JobId, so recording or recovering the same id again replaces the earlier entry
    /// rather than adding a second one.
    /// </summary>
    private readonly Dictionary<JobId, RemoteJob> _jobs = [];
    /// <summary>
    /// Holds only snapshots that were observed or recovered; a job missing from this map is shown
    /// through Unread.
    /// </summary>
    private readonly Dictionary<JobId, JobSnapshot> _snapshots = [];

    /// <summary>
    /// The terminal end each recovered snapshot was built from, with the notes that end was
    /// journalled with - kept separately from <c>_snapshots</c> because the snapshot the surface
    /// shows is stored as nothing but a <see cref="JobSnapshot"/>, whereas the notes are what
    /// tell a train's terminal snapshot from a render's.
    /// </summary>
    private readonly Dictionary<JobId, RecoveredEnd> _recoveredEnds = [];

    private readonly IJobJournal _journal;
    /// <summary>
    /// Optional: when null, Observe stamps journal rows with the remote service's own times and
    /// Note falls back to the wall clock.
    /// </summary>
    private readonly TimeProvider? _clock;
    /// <summary>
    /// 0 until a recovery has been applied, then 1; it is an int so it can be read with
    /// Volatile.Read.
    /// </summary>
    private int _recovered;

    /// <summary>
    /// Builds the ledger and recovers every rented submission the journal says is outstanding
    /// for this endpoint - and, for one whose outcome the journal already holds, that outcome
    /// too. It deliberately does no network I/O: recovery must measure what was already in
    /// flight, never re-ask.
    /// </summary>
    public RemoteJobLedger(IJobJournal journal, string endpointId, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        _journal = journal;
        _clock = clock;
        EndpointId = endpointId;

        // When the journal cannot be read here, construction still succeeds and the next public
        // read tries recovery again.
        EnsureRecovered();
    }

    public string EndpointId { get; }

    /// <summary>
    /// What has been accepted from this endpoint, submission-ordered - submitted this session or
    /// recovered. Later asks about a job's outcome are <see cref="JobSnapshot"/>s, not records.
    /// </summary>
    public IReadOnlyList<RemoteJob> Jobs
    {
        get
        {
            // Every public read starts by attempting recovery, so a journal that was unreadable at
            // construction is retried here.
            EnsureRecovered();

            lock (_gate)
            {
                // Builds a new list under the lock, so callers can enumerate it while other
                // threads record or observe.
                return [.. _jobs.Values.OrderBy(job => job.SubmittedUtc)];
            }
        }
    }

    public bool TryGet(JobId id, out RemoteJob? job)
    {
        EnsureRecovered();

        lock (_gate)
        {
            // Returns false for an id that was neither recorded this session nor recovered from
            // the journal.
            return _jobs.TryGetValue(id, out job);
        }
    }

    /// <summary>
    /// Records that <paramref name="job"/> was accepted, durably. The journal holds the
    /// fingerprint of <paramref name="restrictedKey"/> and never its text. Nothing durable knows
    /// a job existed until this has happened.
    ///
    /// <para>
    /// <paramref name="parameters"/> is what gets recorded, and is kept on the job when the job
    /// carries none of its own. Whatever lands there must be safe to write to disk: anything
    /// naming the endpoint, the key or the remote id is dropped before it is written.
    /// </para>
    /// </summary>
    /// <returns>
    /// Whether the record was <b>verified</b> (see <see cref="IJobJournal.Append"/>): if not, a
    /// job the remote service was asked to run exists that nothing here can find again or clean
    /// up, and the caller must surface that rather than treat the job as tracked.
    /// </returns>
    public bool Record(RemoteJob job, RunPodApiKey restrictedKey, IReadOnlyDictionary<string, string>? parameters = null)
    {
        ArgumentNullException.ThrowIfNull(job);

        lock (_gate)
        {
            // The caller's map is attached only when it is non-empty and the job has none of its
            // own. For example, a job with null Parameters and a map {steps=10} is stored carrying
            // {steps=10}, while a job that already has parameters is stored as it came. The
            // in-memory copy is not filtered; Recordable filters only what is written to the
            // journal.
            _jobs[job.Id] = parameters is null or { Count: 0 } || job.Parameters is not null
                ? job
                : job with { Parameters = parameters };
        }

        // The job is already in memory before this append, so it stays listed even when the append
        // is not verified; the return value is how the caller learns that. Recordable strips the
        // reserved keys first, so Submitted never throws over them.
        bool verified = _journal.Append(RemoteRunRecord.Submitted(
            job.Id, job.Kind, job.EndpointId, restrictedKey, job.SubmittedUtc,
            remoteJobId: job.RemoteId, extra: Recordable(parameters)));

        // The outcome of the Queued row is not part of the verdict; only the submission row
        // decides what Record returns.
        _journal.Append(JobJournalEntry.StateChanged(job.Id, JobState.Queued, job.SubmittedUtc));

        return verified;
    }

    /// <summary>
    /// The last snapshot taken of <paramref name="id"/>, or <c>null</c> when none has been
    /// observed or recovered yet.
    /// </summary>
    public JobSnapshot? LastSnapshot(JobId id)
    {
        lock (_gate)
        {
            return _snapshots.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// What each accepted submission currently shows, submission-ordered: the last snapshot
    /// observed or recovered for it - or <see cref="JobState.Queued"/> with no progress for a
    /// job nothing has been read about yet, which is the only snapshot this type ever builds
    /// itself for a live job.
    /// </summary>
    public IReadOnlyList<JobSnapshot> Snapshots()
    {
        EnsureRecovered();

        lock (_gate)
        {
            // A job with no known snapshot gets a fresh Queued snapshot on every call, and that
            // snapshot is never stored, so LastSnapshot keeps returning null for the job.
            return [.. _jobs.Values
                .OrderBy(job => job.SubmittedUtc)
                .Select(job => _snapshots.TryGetValue(job.Id, out JobSnapshot? known) ? known : Unread(job))];
        }
    }

    /// <summary>
    /// Records what an ask about a job's outcome produced: the snapshot the surface now shows
    /// for it, and the transitions it accounts for in the journal - never a duplicate of one,
    /// because asking twice is routine here (the app polls while it is open) and must not grow
    /// the history. <paramref name="snapshot"/> is what gets recorded.
    /// </summary>
    public JobSnapshot Observe(JobSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        JobSnapshot? previous;
        // The predecessor is read and replaced in a single locked step, so two concurrent
        // observations never compare against the same predecessor.
        lock (_gate)
        {
            previous = _snapshots.GetValueOrDefault(snapshot.Id);
            _snapshots[snapshot.Id] = snapshot;
        }

        // Without a clock, timestamped by what the remote service recorded when available - a
        // service can have answered from work that finished between polls.
        DateTimeOffset at = _clock?.GetUtcNow()
                            ?? snapshot.CompletedUtc
                            ?? snapshot.StartedUtc
                            ?? snapshot.SubmittedUtc;

        // The first observation of a job always writes a state row, because there is no earlier
        // snapshot to compare against.
        if (previous is null || previous.State != snapshot.State)
        {
            _journal.Append(JobJournalEntry.StateChanged(snapshot.Id, snapshot.State, at, snapshot.Error));
        }

        // A snapshot with no progress never writes a progress row; one that has progress writes a
        // row only when it differs from the predecessor's.
        if (snapshot.Progress is { } progress && progress != previous?.Progress)
        {
            _journal.Append(JobJournalEntry.Progressed(snapshot.Id, progress, at));
        }

        // The stored snapshot is this very instance. Any later Observe therefore replaces the
        // reference, even when the values are equal, and that is enough to stop
        // NotesOfRecoveredEnd from returning notes.
        return snapshot;
    }

    /// <summary>
    /// Records a journal-only note against an accepted job. A rented GPU's budget ceiling "never
    /// materialized" and its terminal settlement were each reconstructed by interpreting
    /// a different journal row on screen; each is now an explicit, finite note the surface reads
    /// directly. Note-only - never writes a snapshot, progress, or state transition.
    /// </summary>
    public void Note(JobId id, string note)
    {
        // The id is not checked against the tracked jobs, so a note is journalled for any id.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);

        // A note has no remote timestamp to fall back on, so without a clock it uses the current
        // wall-clock time.
        DateTimeOffset at = _clock?.GetUtcNow() ?? DateTimeOffset.UtcNow;
        _journal.Append(JobJournalEntry.Noted(id, note, at));
    }

    /// <summary>
    /// The rented-job record's notes, oldest first, but only while the snapshot shown for the
    /// job is still the one the <see cref="RecoveredEnd"/> was taken with - once a later
    /// observation has replaced it, those notes no longer describe what is shown.
    /// </summary>
    internal IReadOnlyList<string>? NotesOfRecoveredEnd(JobId id)
    {
        lock (_gate)
        {
            // Compares by reference, not by value: an observed snapshot whose contents equal the
            // recovered one still counts as a replacement.
            return _recoveredEnds.TryGetValue(id, out RecoveredEnd? recovered)
                   && _snapshots.TryGetValue(id, out JobSnapshot? now)
                   && ReferenceEquals(now, recovered.Snapshot)
                ? recovered.Notes
                : null;
        }
    }

    /// <summary>
    /// A rented submission as this process knows it - nothing of the remote service has been
    /// read about it yet, so it is shown as waiting.
    /// </summary>
    private static JobSnapshot Unread(RemoteJob job) => new()
    {
        Id = job.Id,
        Kind = job.Kind,
        State = JobState.Queued,
        SubmittedUtc = job.SubmittedUtc,
    };

    /// <summary>
    /// The subset of a submission's parameters safe to write to disk: anything naming a
    /// credential or the remote job id are secrets or secret-adjacent and are dropped here
    /// rather than trusted to the caller, since this is the one place that writes them down.
    /// The key name is matched, not its value: a value cannot be inspected for being a secret.
    /// </summary>
    private static Dictionary<string, string>? Recordable(IReadOnlyDictionary<string, string>? parameters)
    {
        if (parameters is null || parameters.Count == 0)
        {
            // Returning null means no extra parameters are written and none are attached to a
            // recovered job.
            return null;
        }

        Dictionary<string, string> recordable = new(StringComparer.Ordinal);
        foreach ((string key, string value) in parameters)
        {
            // Key names are matched exactly and ordinally. For example, {endpointId=x, steps=10}
            // becomes {steps=10}, while a key that differs only in case is kept.
            if (key is not (RemoteRunRecord.EndpointIdKey or RemoteRunRecord.RestrictedKeyKey or RemoteRunRecord.RemoteJobIdKey))
            {
                recordable[key] = value;
            }
        }

        // A map that held nothing but reserved keys ends up as null, exactly like an empty input.
        return recordable.Count > 0 ? recordable : null;
    }

    /// <summary>
    /// Reads the journal once, on first use, so that everything asked of the ledger afterwards
    /// already knows what was running when this process started. A journal that cannot be read
    /// recovers nothing for now and is read again on the next use
    /// (<see cref="JournalRead{T}.Unreadable"/>): a transient I/O failure must not erase a rented
    /// submission the next read would still find.
    /// </summary>
    private void EnsureRecovered()
    {
        // Fast path taken once recovery has been applied; the read needs no lock.
        if (Volatile.Read(ref _recovered) != 0)
        {
            return;
        }

        // The journal is read outside the lock so that I/O never blocks other callers. Two threads
        // may both read it, but only the first to take the lock applies what it found.
        JournalRead<IReadOnlyList<RentedSubmissionRecord>> submitted = _journal.RentedSubmissions();
        if (submitted.Unreadable)
        {
            // Leaves _recovered at 0, so the next public read tries again.
            return;
        }

        List<RemoteJob> recovered = Recoverable(submitted.Value);
        Dictionary<JobId, RecoveredEnd> settled = Settled(recovered);

        lock (_gate)
        {
            // _recovered is only ever written under _gate, so the volatile read above is a fast
            // path and this check is the decision - concurrent callers agree there is one
            // recovery.
            if (_recovered != 0)
            {
                return;
            }

            foreach (RemoteJob job in recovered)
            {
                // Replaces any entry already recorded under the same id this session with the
                // version rebuilt from the journal.
                _jobs[job.Id] = job;

                // TryAdd keeps a snapshot already observed this session. The recovered end is
                // remembered only when its snapshot was actually installed, so its notes are never
                // paired with a different snapshot.
                if (settled.TryGetValue(job.Id, out RecoveredEnd? end)
                    && _snapshots.TryAdd(job.Id, end.Snapshot))
                {
                    _recoveredEnds[job.Id] = end;
                }
            }

            // Set only after every recovered job is in place, so a caller that sees 1 also sees
            // the jobs.
            _recovered = 1;
        }
    }

    /// <summary>
    /// The submissions this process should follow - its own endpoint, a remote id read back,
    /// and no secret in what came back.
    /// </summary>
    private List<RemoteJob> Recoverable(IReadOnlyList<RentedSubmissionRecord> submissions)
    {
        List<RemoteJob> recoverable = [];

        foreach (RentedSubmissionRecord submission in submissions)
        {
            // Skips rows that have no kind, that belong to another endpoint (compared ordinally
            // and case-sensitively), or whose remote id is missing or blank.
            if (submission.Kind is not { } kind
                || !string.Equals(submission.EndpointId, EndpointId, StringComparison.Ordinal)
                || submission.RemoteId is not { } remoteId
                || string.IsNullOrWhiteSpace(remoteId))
            {
                continue;
            }

            // The recovered parameters pass through Recordable, so a recovered job never carries a
            // reserved key, and it carries null when nothing else is left.
            recoverable.Add(new RemoteJob(
                submission.Id,
                remoteId,
                kind,
                EndpointId,
                submission.SubmittedUtc,
                Recordable(submission.Parameters)));
        }

        return recoverable;
    }

    /// <summary>
    /// The terminal end the journal already holds for each of these jobs - what the outcome was
    /// before this process last stopped, for every job whose journalled state is terminal and
    /// whose history can be read.
    /// </summary>
    private Dictionary<JobId, RecoveredEnd> Settled(List<RemoteJob> recovered)
    {
        Dictionary<JobId, RecoveredEnd> settled = [];

        foreach (RemoteJob job in recovered)
        {
            // Each job costs up to two journal reads. If either is unreadable, the job gets no
            // recovered snapshot and is shown through Unread; this is not retried, because
            // recovery is marked done regardless.
            JournalRead<JournalledJob> state = _journal.StateOf(job.Id);
            if (state.Unreadable)
            {
                continue;
            }

            JournalledJob? journalled = state.Value;
            // A job whose journalled state is unknown or not terminal gets no snapshot here and is
            // shown as Queued until it is observed.
            if (journalled is not { IsTerminal: true })
            {
                continue;
            }

            JournalRead<IReadOnlyList<JobJournalEntry>> history = _journal.HistoryOf(job.Id);
            if (history.Unreadable)
            {
                continue;
            }

            // EndOf can still return null when no terminal transition follows the job's latest
            // submission row.
            if (EndOf(job, history.Value) is { } end)
            {
                settled[job.Id] = end;
            }
        }

        return settled;
    }

    /// <summary>
    /// What <paramref name="history"/> says about the end of <paramref name="job"/>:
    /// the outcome taken from that job's most recent submission onwards - a re-submission of the
    /// same id strands earlier transitions, which belong to that earlier submission and must not
    /// be applied to this one - the last progress it took in that span, and the journal-only
    /// notes recorded in it, so the surface can tell this job's terminal snapshot from another
    /// pipeline that produces the same state.
    ///
    /// <para>
    /// The first terminal transition after the submission is the outcome; any transition after
    /// it is not, and progress recorded after it is not applied either.
    /// </para>
    /// </summary>
    private static RecoveredEnd? EndOf(RemoteJob job, IReadOnlyList<JobJournalEntry> history)
    {
        // Stays null until a terminal transition is found within the current submission span; that
        // null is what EndOf returns as "no end".
        JobState? state = default;
        DateTimeOffset completed = default;
        string? error = null;
        JobProgress? progress = null;
        bool progressSettled = false;
        List<string> notes = [];

        foreach (JobJournalEntry entry in history)
        {
            // Skips entries that belong to other jobs, so the history list can safely contain
            // them.
            if (entry.JobId != job.Id)
            {
                continue;
            }

            switch (entry.Kind)
            {
                case JobJournalEntryKind.Submitted:
                    // A submission row restarts the span: everything gathered from the earlier
                    // submission is discarded, notes included.
                    state = null;
                    error = null;
                    progress = null;
                    progressSettled = false;
                    notes.Clear();
                    break;

                case JobJournalEntryKind.StateChanged:
                    if (entry.State is not { } next)
                    {
                        break;
                    }

                    if (state is not null)
                    {
                        // The outcome has arrived: what is progress-shaped from here is after
                        // the end, and is not applied.
                        progressSettled = true;
                        break;
                    }

                    // Non-terminal transitions before the outcome are skipped. For example,
                    // Submitted, Running, Progress p1, Completed yields state Completed with
                    // progress p1.
                    if (!next.IsTerminal())
                    {
                        break;
                    }

                    state = next;
                    completed = entry.TimestampUtc;
                    error = entry.Error;
                    break;

                case JobJournalEntryKind.Progress:
                    if (entry.Progress is not { } recorded || progressSettled)
                    {
                        break;
                    }

                    progress = recorded;
                    break;

                case JobJournalEntryKind.Note:
                    // Notes are gathered across the whole span after the latest submission, not
                    // only those written before the terminal transition.
                    if (entry.Note is { } note)
                    {
                        notes.Add(note);
                    }

                    break;
            }
        }

        if (state is not { } ended)
        {
            return null;
        }

        // An error recorded alongside the terminal state (stall, cancellation, remote failure) is
        // the authoritative failure message: the final Progress snapshot was recorded before this
        // process's own decision to fail — to abandon as Stalled, or to honour the cancellation —
        // and carries no Error of its own, so trusting it alone would lose exactly the words on
        // whether the work gave up or was cancelled. JobProgress has init-only members
        // and is rebuilt with `with` rather than mutated.
        if (error is not null)
        {
            // For example, error "stalled" with no recorded progress produces a new JobProgress
            // whose Phase is the job's kind and whose Error is "stalled".
            progress = (progress ?? new JobProgress { Phase = job.Kind }) with { Error = error };
        }

        JobSnapshot snapshot = new()
        {
            Id = job.Id,
            Kind = job.Kind,
            State = ended,
            Progress = progress,
            Error = ended is JobState.Failed ? error ?? progress?.Error : null,

            // The job's own submission time, matching what every other surveyable job shows -
            // the moment the remote id was read back says nothing about when the work was asked
            // for, which is the only time with anything to do with its timeout or history.
            SubmittedUtc = job.SubmittedUtc,
            CompletedUtc = completed,
        };

        // The notes list is handed over as it is and is not touched again once EndOf returns.
        return new RecoveredEnd(snapshot, notes);
    }

    /// <summary>
    /// What the journal already held for one recovered rented job once the job had ended: the
    /// snapshot the surface shows for it (terminal) and the journal-only notes that were recorded
    /// with that terminal transition, oldest first. A rented job's recovered terminal snapshot is
    /// otherwise indistinguishable from an ordinary finished job's, so its record's notes are
    /// what say <i>what</i> the terminal end was; <see cref="NotesOfRecoveredEnd"/> reads them
    /// back only for the snapshot it was taken with.
    /// </summary>
    private sealed record RecoveredEnd(JobSnapshot Snapshot, IReadOnlyList<string> Notes);
}
