/*
 * Runs submitted work delegates on the thread pool and keeps each job's state, latest progress and
 * progress subscribers in a concurrent dictionary of per-job entries. Submit registers an entry
 * and journals its submission and queued state. RunAsync then moves the job to running and runs
 * the work with a JobContext, whose Report feeds progress back. Complete settles the terminal
 * state, closes every watcher channel and writes a closing pair of journal records. Each entry has
 * two locks: JournalGate, always taken first, ties a state move to its journal append, and Gate,
 * taken inside it, guards state, pause flags and subscribers. Refused journal writes wait in the
 * entry's Owed list and are replayed in order ahead of any newer record, while a closing pair that
 * still fails is retried with backoff, first on the jobs task and then on a background thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Processes;

namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// In-process, in-memory implementation of the long-running-job orchestrator.
/// </summary>
/// <remarks>
/// State and progress live only in process memory; nothing is shared with other
/// processes or persisted — a restart forgets all jobs. This is the initial
/// single-process foundation: IPC-visible state, a progress
/// stream, non-blocking submission and cancellation.
/// </remarks>
public sealed class JobService : IJobService
{
    /// <summary>
    /// How long a job that reached a terminal state stays registered so its outcome can still
    /// be fetched by <see cref="GetStatus"/> and its closing progress replayed by
    /// <see cref="WatchProgress"/>. After this it may be pruned (see <see cref="ForgetFinishedJobs"/>).
    /// </summary>
    internal static readonly TimeSpan FinishedJobRetention = TimeSpan.FromMinutes(10);

    /// <summary>The first wait, in milliseconds, before the jobs task retries a closing pair; doubled per try.</summary>
    private const int TerminalFirstRetryMilliseconds = 50;

    /// <summary>
    /// Entries are added by Submit and removed only by ForgetFinishedJobs, so a job stays visible
    /// from submission until its retention has passed.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, JobEntry> _jobs = new();
    /// <summary>
    /// When null, AppendInTurn returns at once and AppendInOrder reports every record as landed, so
    /// a finished job can be forgotten straight away.
    /// </summary>
    private readonly IJobJournal? _journal;
    /// <summary>
    /// Every timestamp the service stores or journals, and the retention and owed-retry intervals,
    /// are measured on this clock.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Without a registry, PauseAsync and ResumeAsync always return false, and Cancel skips the
    /// process resume.
    /// </summary>
    private readonly IJobProcessRegistry? _processRegistry;
    private readonly JobMetrics? _metrics;
    /// <summary>
    /// When present, its current readings are stamped onto every progress report before it is
    /// stored, published or journaled.
    /// </summary>
    private readonly IHardwareReadingFeed? _hardware;
    /// <summary>
    /// These three counters are only ever raised with Interlocked.Add from RetryTerminalPair and
    /// its thread, and are read with Volatile.Read.
    /// </summary>
    private int _terminalRecordsDelayed;
    private int _terminalRecordsLost;
    private int _owedRecordsLost;

    /// <summary>How many retries the jobs task itself spends on a job's end before handing off. Test-only.</summary>
    internal int TerminalRetriesOnTheJobsTask { get; init; } = 6;
    /// <summary>How long we keep trying in the background. Test-only.</summary>
    internal TimeSpan TerminalRetriesInBackgroundFor { get; init; } = TimeSpan.FromMinutes(10);

    /// <param name="journal">
    /// The durable record job lifecycles are appended to. <see langword="null"/>
    /// disables journaling — the service is otherwise unchanged, which is how the core's
    /// own tests run without a data directory; the host always passes one.
    /// </param>
    public JobService(
        IJobJournal? journal = null,
        TimeProvider? timeProvider = null,
        IJobProcessRegistry? processRegistry = null,
        JobMetrics? metrics = null,
        IHardwareReadingFeed? hardware = null)
    {
        _journal = journal;
        _clock = timeProvider ?? TimeProvider.System;
        _processRegistry = processRegistry;
        _metrics = metrics;
        _hardware = hardware;
        // Hands SnapshotActiveCounts to the metrics object as the source of the per-kind running
        // counts.
        metrics?.BindActiveProvider(SnapshotActiveCounts);
    }

    /// <summary>Terminal records held off behind records the journal had refused; each landed reordered.</summary>
    public int TerminalRecordsDelayedCount => Volatile.Read(ref _terminalRecordsDelayed);

    /// <summary>Terminal records that never landed in journal order — the journal's tail may be missing these jobs' ends.</summary>
    public int TerminalRecordsLostCount => Volatile.Read(ref _terminalRecordsLost);

    /// <summary>Refused records that aged out of memory before any earlier record caught up.</summary>
    public int OwedRecordsLostCount => Volatile.Read(ref _owedRecordsLost);

    /// <summary>Whether any job still owes the journal its closing pair — shutdown waits on this (epic note).</summary>
    public bool OwesTheJournalAJobsEnd => _jobs.Values.Any(static entry => entry.PairOwed);

    /// <summary>
    /// The number of progress subscribers currently attached to job <paramref name="id"/> —
    /// a diagnostic introspection point so IPC/WebSocket teardown (and its tests) can observe
    /// that a subscription's channel was released. Returns <c>0</c> for an unknown job.
    /// </summary>
    internal int SubscriberCount(JobId id)
    {
        // An unknown job, or one already pruned, reports zero subscribers.
        if (!_jobs.TryGetValue(id, out var entry))
        {
            return 0;
        }

        // Subscribers is a plain List mutated under Gate by WatchProgress, Unsubscribe and
        // Complete, so it is read under the same lock.
        lock (entry.Gate)
        {
            return entry.Subscribers.Count;
        }
    }

    /// <summary>The number of jobs currently tracked (state, progress, watch lifetime). Diagnostic.</summary>
    internal int TrackedJobCount => _jobs.Count;

    /// <summary>
    /// Prunes finished jobs that have aged past <see cref="FinishedJobRetention"/>
    /// A pruned job is forgotten by <see cref="GetStatus"/> and
    /// by <see cref="WatchProgress"/> (which completes cleanly). Running/queued jobs are
    /// never pruned. Runs opportunistically on <see cref="Submit"/> and <see cref="List"/>.
    /// </summary>
    internal void ForgetFinishedJobs()
    {
        // One timestamp serves the whole sweep, so every entry is aged against the same moment.
        var now = _clock.GetUtcNow();
        // Enumerating a ConcurrentDictionary while removing from it does not throw; entries added
        // during the sweep may or may not be seen.
        foreach (var pair in _jobs)
        {
            var entry = pair.Value;
            // CanBeForgotten turns true only once the closing pair has fully landed (or journaling
            // is off). A job still being retried is kept whatever its age. Because the test is >=,
            // a job completed 9 minutes ago stays, and one completed exactly 10 minutes ago is
            // removed.
            if (entry.CanBeForgotten && entry.CompletedUtc is { } completed && now - completed >= FinishedJobRetention)
            {
                _jobs.TryRemove(pair.Key, out _);
            }
        }
    }

    public JobId Submit(JobSubmission submission)
    {
        ArgumentNullException.ThrowIfNull(submission);
        // Kind must be non-null and non-empty, because it is journaled and later serves as the
        // metrics key.
        ArgumentException.ThrowIfNullOrEmpty(submission.Kind);
        ArgumentNullException.ThrowIfNull(submission.Work);

        // Pruning on submission keeps the dictionary bounded even if nothing ever calls List.
        ForgetFinishedJobs(); // bounded memory over a long-running service

        var id = JobId.New();
        var submittedUtc = _clock.GetUtcNow();
        var entry = new JobEntry
        {
            Id = id,
            Kind = submission.Kind,
            Parameters = submission.Parameters,
            SubmittedUtc = submittedUtc,
        };
        // The entry is registered before anything is journaled or started, so GetStatus and
        // WatchProgress can find the job as soon as its id is returned.
        _jobs[id] = entry;
        // The two opening records are appended under JournalGate before the run task exists.
        // RunAsync's Running record therefore always comes after them, or joins the owed queue
        // behind them.
        lock (entry.JournalGate)
        {
            // Both records even while unstarted — a job cancelled in the queue still ended.
            AppendInTurn(entry, JobJournalEntry.Submitted(id, submission.Kind, submission.Parameters, submittedUtc), owedIfRefused: true);
            AppendInTurn(entry, JobJournalEntry.StateChanged(id, JobState.Queued, submittedUtc), owedIfRefused: true);
        }

        // Start asynchronously; never block the submitter.
        _ = Task.Run(() => RunAsync(entry, submission.Work));

        // The caller gets the id immediately, while the job is still Queued.
        return id;
    }

    public JobSnapshot? GetStatus(JobId id)
    {
        // Returns null for an unknown or pruned id. The snapshot is taken under Gate, so its
        // fields agree with each other.
        return _jobs.TryGetValue(id, out var entry) ? Snapshot(entry) : null;
    }

    public IReadOnlyList<JobSnapshot> List()
    {
        // Ordered newest submission first; pruning runs first, so aged-out finished jobs never
        // appear.
        ForgetFinishedJobs();
        return _jobs.Values
            .OrderByDescending(static entry => entry.SubmittedUtc)
            .Select(Snapshot)
            .ToArray();
    }

    /// <summary>
    /// Called both from a watch's cancellation callback and from its finally block, so it must
    /// tolerate running twice. The second Remove, TryComplete and drain simply find nothing to do.
    /// </summary>
    private static void Unsubscribe(JobEntry entry, Channel<JobProgress> channel)
    {
        lock (entry.Gate)
        {
            // Removal happens under Gate, so it cannot interleave with Report or Complete walking
            // the list.
            entry.Subscribers.Remove(channel);
        }

        // Complete the channel and drain its buffer so anything a concurrent Report()
        // wrote before the removal above is released too.
        channel.Writer.TryComplete();
        // Draining releases the buffered progress objects of an unbounded channel that nobody will
        // read again.
        while (channel.Reader.TryRead(out _))
        {
        }
    }

    /// <summary>
    /// Returns false for an unknown or already finished job, and true once cancellation has been
    /// signalled.
    /// </summary>
    public bool Cancel(JobId id)
    {
        if (!_jobs.TryGetValue(id, out var entry))
        {
            return false;
        }

        bool wasPaused;
        lock (entry.Gate)
        {
            if (entry.IsTerminal)
            {
                return false;
            }

            // CancelRequested is set under Gate, so a PauseCore that reserved the job sees it on
            // its second check, refuses to latch, and undoes its own suspension.
            entry.CancelRequested = true;
            wasPaused = entry.UserPaused;
            entry.UserPaused = false;
            // Releasing the barrier lets a worker waiting on a user pause move on and observe the
            // cancelled token.
            entry.Pause.Release();
        }

        if (wasPaused)
        {
            // A paused job's process is frozen, so the cancellation below could only
            // reach it after something resumed it.
            _processRegistry?.TryResume(id);
        }

        // Cancel runs outside Gate because token callbacks run synchronously here. The job ends as
        // Cancelled only if the work then throws OperationCanceledException; work that returns
        // normally is recorded as Succeeded.
        entry.Cancellation.Cancel();
        return true;
    }

    // Sync at heart: the async facade awaits nothing but wraps
    // THIS, so there is one implementation of the decision below and it cannot diverge from
    // whichever seam a caller takes. A sync caller is on the thread serving the request and
    // pays no queue, no state-machine allocation, and no context switch.
    //
    // The decision is the race-safe pause/resume below — it is the part of this class with
    // a recorded reason; the sync seam adds none.

    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult(PauseCore(id));

    /// <summary>
    /// Neither facade observes its cancellation token; both return an already-completed task.
    /// </summary>
    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult(ResumeCore(id));

    /// <summary>The pause half of the pair — see the block above for why it lives here whole.</summary>
    private bool PauseCore(JobId id)
    {
        // Pausing needs a process registry to suspend the job's process; without one every pause
        // is refused.
        if (_processRegistry is null || !_jobs.TryGetValue(id, out var entry))
        {
            return false;
        }

        // Reserve the job under its entry gate so a second pause loses the race and
        // no resume can interleave before the reservation is decided.
        lock (entry.Gate)
        {
            // Only a Running job that is not already paused, has no pause in flight and has no
            // cancellation pending can be paused. A Queued job is therefore refused.
            if (entry.IsTerminal || entry.State != JobState.Running || entry.UserPaused
                || entry.PauseInFlight || entry.CancelRequested)
            {
                return false;
            }

            // The reservation is released only after TryPause returns. During the suspension, a
            // second pause is refused, and ResumeCore is refused too because UserPaused is still
            // false.
            entry.PauseInFlight = true;
        }

        // Suspend first, then latch the barrier: the worker keeps running for the instant
        // between the two, so no job can strand paused on a latched barrier.
        var suspended = _processRegistry.TryPause(id);

        // The Gate is dropped around TryPause, so completion or cancellation may have happened
        // meanwhile; the second lock rechecks both.
        bool paused;
        lock (entry.Gate)
        {
            entry.PauseInFlight = false;
            paused = suspended && !entry.IsTerminal && !entry.CancelRequested;
            // Once UserPaused is set here, the Report below rewrites the replayed snapshot's
            // Paused flag to true, so watchers see a paused beat without waiting for the work to
            // report.
            if (paused)
            {
                entry.UserPaused = true;
                entry.Pause.Hold();
            }
        }

        if (!paused)
        {
            // A terminal moment or a cancellation won the race: undo the suspension
            // we made — resuming is a no-op when the process is already running.
            if (suspended)
            {
                // Only a suspension this call made is undone, so a failed TryPause leaves the
                // process alone.
                _processRegistry.TryResume(id);
            }

            return false;
        }

        // Push the paused beat now, not at the next change — the beat
        // carries no move count, so there is nothing to trade off against.
        Report(entry, LatestSnapshot(entry));
        return true;
    }

    /// <summary>The resume half of the pair.</summary>
    private bool ResumeCore(JobId id)
    {
        // Same registry requirement as pausing: without one, nothing can resume the process.
        if (_processRegistry is null || !_jobs.TryGetValue(id, out var entry))
        {
            return false;
        }

        // Unlatch first, then resume the process: either order is fine, but unlatching
        // first means the worker's very next touch of the process — the pause's resume at
        // the latest — sees the flag already cleared and exits the barrier itself.
        lock (entry.Gate)
        {
            // Only a live job that a user pause latched can be resumed; a second resume finds
            // UserPaused false and returns false.
            if (entry.IsTerminal || !entry.UserPaused)
            {
                return false;
            }

            entry.UserPaused = false;
            entry.Pause.Release();
        }

        // If the process could not be resumed, the latch is put back so the job's state matches
        // its still-frozen process.
        if (!_processRegistry.TryResume(id))
        {
            // Nothing resumed the process: the job stays paused, unless it ended or
            // is being cancelled meanwhile.
            lock (entry.Gate)
            {
                // Completion and Cancel have already released the barrier and cleared UserPaused;
                // re-latching after them would leave a finished or cancelled job marked paused.
                if (!entry.IsTerminal && !entry.CancelRequested)
                {
                    entry.UserPaused = true;
                    entry.Pause.Hold();
                }
            }

            return false;
        }

        // The replayed snapshot still carries Paused = true from the pause beat. Report overwrites
        // it with UserPaused, now false, so watchers see the job resumed.
        Report(entry, LatestSnapshot(entry));
        return true;
    }

    private static JobProgress LatestSnapshot(JobEntry entry)
    {
        lock (entry.Gate)
        {
            // A job that never reported yields an empty progress rather than null, so Report
            // always has something to publish.
            return entry.LatestProgress ?? new JobProgress();
        }
    }

    private async Task RunAsync(JobEntry entry, Func<IJobContext, Task> work)
    {
        // The job is marked Running before its work starts, so its Running record precedes every
        // progress record the work produces.
        TransitionToRunning(entry);

        var context = new JobContext(entry, this);
        try
        {
            // The work receives the context and with it this job's token and pause barrier.
            // ConfigureAwait(false) keeps the completion off any captured context.
            await work(context).ConfigureAwait(false);
            Complete(entry, JobState.Succeeded, error: null);
        }
        catch (OperationCanceledException) when (entry.Cancellation.IsCancellationRequested)
        {
            Complete(entry, JobState.Cancelled, error: null);
        }
        catch (Exception ex)
        {
            // An exception with an empty or whitespace message is reported by its type name, so a
            // failed job always carries a non-empty error.
            var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            Complete(entry, JobState.Failed, error: message);
        }
    }

    // Each mutate-then-append step is one atomic turn under the entry's journal gate (see
    // JournalGate): the record's place in the journal equals its step's place in the job's
    // story, the records a step brought go in front of it, and the record itself lands or
    // enters the job's owed queue at once — so what is owed is always a suffix of the
    // record order, never a hole in it (Append swallows a refused write).

    private void TransitionToRunning(JobEntry entry)
    {
        // JournalGate before Gate is the lock order used by Report and Complete as well. No two
        // paths take them in opposite order.
        lock (entry.JournalGate)
        {
            DateTimeOffset when;
            lock (entry.Gate)
            {
                if (entry.IsTerminal)
                {
                    // A job cancelled before it ever ran does not go running.
                    return;
                }

                entry.State = JobState.Running;
                // The timestamp is taken under Gate, so StartedUtc and the journaled Running time
                // are the same value.
                when = _clock.GetUtcNow();
                entry.StartedUtc = when;
            }

            // The append happens outside Gate but inside JournalGate: readers of state never wait
            // on the journal, yet no other record of this job can slip in ahead of it.
            AppendInTurn(entry, JobJournalEntry.StateChanged(entry.Id, JobState.Running, when), owedIfRefused: true);
        }
    }

    private void Report(JobEntry entry, JobProgress progress)
    {
        // The world's readings ride on every report, stamped where the hardware
        // service buffered them — so reporters, subscribers and the journal all see one
        // and the same truth, and a reader of a paused job sees the weights the pause
        // report froze with.
        if (_hardware is not null)
        {
            // The readings are stamped before any lock is taken, so the hardware feed is never
            // read while a job lock is held.
            progress = progress.WithHardwareReadings(_hardware.Current);
        }

        lock (entry.JournalGate)
        {
            lock (entry.Gate)
            {
                // Reports arriving after completion are dropped, so the terminal progress stays
                // the last beat both in memory and in the journal.
                if (entry.IsTerminal)
                {
                    return;
                }

                // Whatever Paused value a reporter sends, the service's UserPaused decides it.
                if (progress.Paused != entry.UserPaused)
                {
                    // Only the job-side state wins: keeps LatestProgress and
                    // pushes consistent however many reporters forward into this service.
                    progress = progress with { Paused = entry.UserPaused };
                }

                entry.LatestProgress = progress;
                // Publishing happens under Gate, so a subscriber removed by Unsubscribe or cleared
                // by Complete receives nothing afterwards.
                foreach (var subscriber in entry.Subscribers)
                {
                    // Non-blocking: every subscriber channel is unbounded, so this never waits.
                    subscriber.Writer.TryWrite(progress);
                }
            }

            // Progress records are not owed: a refused beat is dropped instead of queued, so only
            // lifecycle records can pile up in Owed.
            AppendInTurn(entry, JobJournalEntry.Progressed(entry.Id, progress, _clock.GetUtcNow()), owedIfRefused: false);
        }
    }

    /// <summary>
    /// One journal turn: the job's owed suffix first, then <paramref name="record"/> when it
    /// is the newest — or into the owed suffix when the journal refused it. Runs under the
    /// caller's <see cref="JobEntry.JournalGate"/>, which is what keeps the owed suffix and
    /// the records appended after it in one order.
    /// </summary>
    private void AppendInTurn(JobEntry entry, JobJournalEntry record, bool owedIfRefused)
    {
        // With journaling off, nothing is appended or owed.
        if (_journal is null)
        {
            return;
        }

        // Stop at the first refusal so the order is kept. Owed records retry at most once per
        // second, not on every beat after one refusal — unless this record
        // must not be lost, which always takes its turn.
        if (entry.Owed.Count > 0)
        {
            var now = _clock.GetUtcNow();
            // A progress beat retries the owed queue at most once per OwedRetryEvery. For example,
            // with the last try 0.4 s ago, the beat returns here, and the beat itself is dropped
            // so the queue stays ahead of it. A negative interval, from a clock that moved back,
            // counts as due.
            if (!owedIfRefused)
            {
                var sinceTried = now - entry.OwedTriedUtc;
                if (sinceTried >= TimeSpan.Zero && sinceTried < OwedRetryEvery)
                {
                    return;
                }
            }

            entry.OwedTriedUtc = now;
            var recovered = 0;
            // Owed records are replayed oldest first, stopping at the first refusal, so whatever
            // stays owed is still a suffix.
            while (recovered < entry.Owed.Count && _journal.Append(entry.Owed[recovered]))
            {
                recovered++;
            }

            // Only the landed prefix is removed. For example, three owed records with the first
            // two landing leave one owed.
            entry.Owed.RemoveRange(0, recovered);
        }

        // The new record is tried only when nothing is still owed; otherwise it would land ahead
        // of older records.
        if (entry.Owed.Count == 0 && _journal.Append(record))
        {
            return;
        }

        if (owedIfRefused)
        {
            // The retry clock is stamped when the queue first forms. A record joining an existing
            // queue keeps the stamp that the retry above just wrote.
            if (entry.Owed.Count == 0)
            {
                entry.OwedTriedUtc = _clock.GetUtcNow();
            }

            entry.Owed.Add(record);
        }
    }

    private void Complete(JobEntry entry, JobState state, string? error)
    {
        JobProgress terminal;
        DateTimeOffset completedUtc;
        JobJournalEntry[]? pair = null;
        var owedCount = 0;
        var appended = 0;
        double? durationSeconds = null;
        bool delayed = false, pairOwed = false;
        try
        {
            lock (entry.JournalGate)
            {
                lock (entry.Gate)
                {
                    // Only the first completion applies; a later one returns without touching
                    // state, the journal or the metrics.
                    if (entry.IsTerminal)
                    {
                        return;
                    }

                    completedUtc = _clock.GetUtcNow();
                    entry.State = state;
                    // PairOwed stays true until the closing pair lands or its retry gives up, and
                    // OwesTheJournalAJobsEnd reads it. The local pairOwed records that this call
                    // owns settling the flag.
                    entry.PairOwed = !(_journal is null); // released at once when journaling is off — nothing to write later
                    pairOwed = true;
                    entry.Error = error;
                    entry.CompletedUtc = completedUtc;
                    entry.UserPaused = false;
                    // Clearing the pause state means snapshots and the terminal beat never show a
                    // finished job as paused.
                    entry.Pause.Release();

                    // The terminal beat starts from the last report. For example, a job that
                    // failed at 40% keeps Percent 40 and gains its Error, while a succeeded job is
                    // forced to 100.
                    var baseProgress = entry.LatestProgress ?? new JobProgress();
                    terminal = baseProgress with
                    {
                        Done = state == JobState.Succeeded,
                        Cancelled = state == JobState.Cancelled,
                        Error = error,
                        Percent = state == JobState.Succeeded ? 100.0 : baseProgress.Percent,
                        Paused = false,
                    };
                    entry.LatestProgress = terminal;

                    // Each watcher gets the terminal beat and then a completed channel, so its
                    // read loop yields that beat and ends.
                    foreach (var subscriber in entry.Subscribers)
                    {
                        subscriber.Writer.TryWrite(terminal);
                        subscriber.Writer.TryComplete();
                    }

                    // The list is emptied here; a watcher's later Unsubscribe then finds nothing
                    // to remove.
                    entry.Subscribers.Clear();
                }

                // Under the gate: the closing pair carries the end of the owed suffix with it,
                // so the journal's newest beat of this job is the job's true beat — and it is
                // THIS state's (a second completion finds its entry already terminal). Outside
                // the job's own gate: reporters and subscribers never wait on the disk.
                owedCount = entry.Owed.Count;
                // The owed records go ahead of the closing pair. For example, with two records
                // owed, the pair has four entries and owedCount is 2.
                pair = [.. entry.Owed, JobJournalEntry.StateChanged(entry.Id, state, completedUtc, error),
                    JobJournalEntry.Progressed(entry.Id, terminal, completedUtc)];
                // The owed records now travel inside the pair, so the entry's queue is emptied to
                // avoid writing them twice.
                entry.Owed.Clear();
                // The result is the index of the first refused record, or the pair's length when
                // all of it landed.
                appended = AppendInOrder(pair, 0);
            }

            if (appended < pair.Length)
            {
                // A record is short of the disk: we try again soon, and later again in the
                // background for a bounded time — else the tail would say "running" for a
                // finished job.
                delayed = RetryTerminalPair(entry, pair, appended, owedCount);
            }
            else
            {
                // Only a fully landed end makes the job prunable.
                entry.CanBeForgotten = true;
            }
        }
        finally
        {
            // A retry in flight owns the flag; otherwise the job's end is settled here.
            if (pairOwed && !delayed)
            {
                entry.PairOwed = false;
            }
        }

        // Duration is measured only for a job that went Running; StartedUtc is set only by
        // TransitionToRunning.
        durationSeconds = entry.StartedUtc is { } started
            ? (completedUtc - started).TotalSeconds
            : (double?)null;
        // Completion metrics run after the locks are released, and never for a completion that
        // returned early.
        _metrics?.RecordCompletion(entry.Kind, state, durationSeconds);
    }

    /// <summary>
    /// Appends from <paramref name="from"/> until the journal refuses one; the first index
    /// that did not land. A refused record bounces the rest of the batch too — by then a
    /// later write is the likeliest way to land the refused one.
    /// </summary>
    private int AppendInOrder(JobJournalEntry[] records, int from)
    {
        if (_journal is null)
        {
            // With no journal, every record counts as landed.
            return records.Length;
        }

        for (var i = from; i < records.Length; i++)
        {
            // The index of the refused record is returned, so the next attempt starts there. For
            // example, with four records and the third refused, the result is 2.
            if (!_journal.Append(records[i]))
            {
                return i;
            }
        }

        return records.Length;
    }

    /// <summary>
    /// The job's closing pair did not land in journal order; count what is at stake now and
    /// give the disk a few quick chances, then keep trying in the background for a bounded
    /// time on its own throwaway thread. Returns whether a retry is in
    /// flight — it owns the entry's owed flag from then on.
    /// </summary>
    private bool RetryTerminalPair(JobEntry entry, JobJournalEntry[] pair, int landed, int owed)
    {
        // Delayed counts the closing records still at stake, excluding owed ones and those already
        // landed. For example, with four records, two of them owed and one landed, it adds 4 -
        // max(1, 2) = 2. With three landed, it adds 1.
        Interlocked.Add(ref _terminalRecordsDelayed, pair.Length - Math.Max(landed, owed));

        // The jobs task spends a few tries here first: a short hiccup heals the journal's
        // tail soon enough that the next run reports the right outcome (see TerminalFirstRetryMilliseconds).
        var sleepFor = TerminalFirstRetryMilliseconds;
        // With the defaults, the sleeps are 50, 100, 200, 400, 800 and 1600 ms, about 3.2 s in
        // all, spent blocking the thread that ran the job.
        for (var i = 0; i < TerminalRetriesOnTheJobsTask && landed < pair.Length; i++)
        {
            Thread.Sleep(sleepFor);
            sleepFor *= 2;
            // Each try resumes at the first record that had not landed, so nothing already written
            // is written again.
            landed = AppendInOrder(pair, landed);
        }

        // A pair that landed during the quick tries needs no thread, and the caller clears
        // PairOwed.
        if (landed == pair.Length)
        {
            entry.CanBeForgotten = true;
            return false;
        }

        // One thread per failed job's end. Bounded retries, then gone; an end still in
        // memory is reported by OwesTheJournalAJobsEnd, the rest are counted lost.
        var retryEvery = TerminalRetryBackgroundEvery;
        // A dedicated background thread does not hold a pool thread through up to ten minutes of
        // sleeping, and it does not keep the process alive at exit.
        new Thread(() =>
        {
            try
            {
                var at = landed;
                var until = DateTime.UtcNow + TerminalRetriesInBackgroundFor;
                while (at < pair.Length && DateTime.UtcNow < until)
                {
                    // Attempts are TerminalRetryBackgroundEvery apart, so the default window
                    // allows about 600 tries.
                    Thread.Sleep(retryEvery);
                    at = AppendInOrder(pair, at);
                }

                if (at == pair.Length)
                {
                    entry.CanBeForgotten = true;
                    return;
                }

                // On giving up, owed records not landed count as owed-lost and closing records as
                // terminal-lost. For example, with four records, two owed and one landed, the
                // owed-lost count rises by 1 and the terminal-lost count by 2.
                Interlocked.Add(ref _owedRecordsLost, owed - Math.Min(at, owed));
                Interlocked.Add(ref _terminalRecordsLost, pair.Length - Math.Max(at, owed));
            }
            finally
            {
                // The thread clears the flag on every exit, so shutdown waiting on
                // OwesTheJournalAJobsEnd stops waiting for this job.
                entry.PairOwed = false;
            }
        })
        { IsBackground = true, Name = "calletec-terminal-journal-retry" }.Start();
        return true;
    }

    private static JobSnapshot Snapshot(JobEntry entry)
    {
        // Taking Gate makes the snapshot consistent with concurrent Report, Complete and pause
        // changes.
        lock (entry.Gate)
        {
            return new JobSnapshot
            {
                Id = entry.Id,
                Kind = entry.Kind,
                State = entry.State,
                Progress = entry.LatestProgress,
                Error = entry.Error,
                SubmittedUtc = entry.SubmittedUtc,
                StartedUtc = entry.StartedUtc,
                CompletedUtc = entry.CompletedUtc,
            };
        }
    }

    /// <summary>
    /// The interval between background retries after the jobs task's first attempts
    /// gave up on the journal.
    /// </summary>
    private static readonly TimeSpan TerminalRetryBackgroundEvery = TimeSpan.FromSeconds(1);

    /// <summary>The least time between two retries of a job's owed records by its progress beats.</summary>
    internal static readonly TimeSpan OwedRetryEvery = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Holds one job's mutable state. Fields other than Owed are changed under Gate, and Owed under
    /// JournalGate. CanBeForgotten and PairOwed use volatile access because they are read without a
    /// lock and written from the retry thread.
    /// </summary>
    private sealed class JobEntry
    {
        public required JobId Id { get; init; }

        public required string Kind { get; init; }

        public required IReadOnlyDictionary<string, string> Parameters { get; init; }

        public required DateTimeOffset SubmittedUtc { get; init; }

        public JobState State { get; set; }

        public JobProgress? LatestProgress { get; set; }

        public string? Error { get; set; }

        public DateTimeOffset? StartedUtc { get; set; }

        public DateTimeOffset? CompletedUtc { get; set; }

        /// <summary>Set when the operator pauses the job; <see cref="State"/> stays <see cref="JobState.Running"/>.</summary>
        public bool UserPaused { get; set; }

        /// <summary>A pause is being reserved/applied; guards against a concurrent pause.</summary>
        public bool PauseInFlight { get; set; }

        /// <summary>Set by <see cref="Cancel"/>; wins if a pause races the cancellation.</summary>
        public bool CancelRequested { get; set; }

        /// <summary>
        /// Derived from State on every read, so it flips in the same step that Complete sets the
        /// terminal state.
        /// </summary>
        public bool IsTerminal => JobStateExtensions.IsTerminal(State);

        private bool _canBeForgotten;

        public bool CanBeForgotten
        {
            get
            {
                return Volatile.Read(ref _canBeForgotten);
            }
            set
            {
                Volatile.Write(ref _canBeForgotten, value);
            }
        }

        private bool _pairOwed;

        public bool PairOwed
        {
            get
            {
                return Volatile.Read(ref _pairOwed);
            }
            set
            {
                Volatile.Write(ref _pairOwed, value);
            }
        }

        /// <summary>
        /// The same barrier is handed to the work through JobContext. PauseCore holds it, while
        /// ResumeCore, Cancel and Complete release it.
        /// </summary>
        public JobPause Pause { get; } = new();

        /// <summary>
        /// Its token is the one the work sees and the one RunAsync's cancellation filter checks.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } = new();

        /// <summary>
        /// Unbounded channels, one per active watch, added by WatchProgress and removed by
        /// Unsubscribe or cleared by Complete.
        /// </summary>
        public List<Channel<JobProgress>> Subscribers { get; } = [];

        public object Gate { get; } = new();

        /// <summary>
        /// Journal record and state/progress move become one step in the journal per job.
        /// </summary>
        public object JournalGate { get; } = new();

        /// <summary>Records the journal refused for this job, oldest first. Only touched under <see cref="JournalGate"/>.</summary>
        public List<JobJournalEntry> Owed { get; } = [];

        /// <summary>When the job's owed records were last tried; a beat retries them again after <see cref="OwedRetryEvery"/> passes.</summary>
        public DateTimeOffset OwedTriedUtc { get; set; }
    }

    /// <summary>
    /// The work's only handle on the service: its id, request, token, pause barrier and progress
    /// reporting all come from the shared entry.
    /// </summary>
    private sealed class JobContext : IJobContext
    {
        private readonly JobEntry _entry;
        private readonly JobService _owner;

        public JobContext(JobEntry entry, JobService owner)
        {
            _entry = entry;
            _owner = owner;
        }

        public JobId JobId => _entry.Id;

        /// <summary>
        /// A new request object is built on each read from the entry's kind and parameters.
        /// </summary>
        public JobRequest Request => new(_entry.Kind) { Parameters = _entry.Parameters };

        public CancellationToken CancellationToken => _entry.Cancellation.Token;

        public JobPause Pause => _entry.Pause;

        public void Report(JobProgress progress)
        {
            ArgumentNullException.ThrowIfNull(progress);
            // Progress goes through the service's Report, so hardware readings and the Paused
            // override apply to every beat.
            _owner.Report(_entry, progress);
        }
    }

    public async IAsyncEnumerable<JobProgress> WatchProgress(JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // An unknown or pruned job gives an empty sequence rather than an error.
        if (!_jobs.TryGetValue(id, out var entry))
        {
            yield break;
        }

        // Unbounded so a report never waits on a slow watcher.
        var channel = Channel.CreateUnbounded<JobProgress>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
        });

        JobProgress? latest;
        bool terminal;
        // Reading the latest progress and subscribing under one lock means any later report
        // reaches this channel, and none falls between the snapshot and the subscription.
        lock (entry.Gate)
        {
            latest = entry.LatestProgress;
            terminal = entry.IsTerminal;
            if (!terminal)
            {
                entry.Subscribers.Add(channel);
            }
        }

        // A finished job gets no channel: its terminal beat, if any, is replayed once and the
        // watch ends.
        if (terminal)
        {
            // The job had already finished: replay its closing state and end.
            if (latest is { } final)
            {
                yield return final;
            }

            yield break;
        }

        // Cancelling the watch unsubscribes promptly — without it a departed
        // watcher would stay subscribed until the job ended, and publishing into its channel
        // would grow it unbounded.
        var registration = cancellationToken.UnsafeRegister(
            static state =>
            {
                // The callback is static and receives the entry and channel as one tuple state
                // object, so it captures nothing.
                var (watched, subscription) = ((JobEntry, Channel<JobProgress>))state!;
                // Runs when the watch's token is cancelled; the channel is completed and removed
                // even if the watcher is not currently reading.
                Unsubscribe(watched, subscription);
            },
            (entry, channel));

        try
        {
            // The snapshot taken at subscription is sent first, so a new watcher sees the current
            // beat without waiting for the next report.
            if (latest is { } immediate)
            {
                yield return immediate;
            }

            // The loop ends when Complete completes the channel, or throws when the watch's token
            // is cancelled.
            await foreach (var progress in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return progress;
            }
        }
        finally
        {
            // The registration is disposed before unsubscribing; if the callback already ran, the
            // second Unsubscribe finds nothing left to do.
            registration.Dispose();
            Unsubscribe(entry, channel);
        }
    }

    /// <summary>
    /// Counts running jobs per kind, one measurement per kind, for the active-jobs gauge.
    /// </summary>
    private IEnumerable<Measurement<int>> SnapshotActiveCounts()
    {
        // Kinds are compared ordinally, so kinds differing only in case are counted separately.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in _jobs.Values)
        {
            // Only Running jobs are counted; queued and finished jobs never reach the gauge.
            if (entry.State == JobState.Running)
            {
                counts[entry.Kind] = counts.GetValueOrDefault(entry.Kind) + 1;
            }
        }

        // A kind with no running jobs yields no measurement rather than a zero.
        foreach (var (kind, count) in counts)
        {
            // Each measurement carries its kind under the "job.kind" tag.
            yield return new Measurement<int>(
                count,
                new KeyValuePair<string, object?>("job.kind", kind));
        }
    }
}
