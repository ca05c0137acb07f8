/*
 * Throttles plain progress heartbeats on their way to an inner journal. Append records every entry
 * with the tracker and passes terminal state changes, non-progress entries and entries for jobs
 * not running here straight through. It drops a plain progress report when the same job last
 * forwarded one with equal significance less than the interval ago. One lock guards the per-job
 * marker map shared by all callers, and a terminal state removes that job's marker. Reads go to
 * the inner journal unchanged.
 */
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// Deletes a subprocess's *repeated* progress reports before they are handed to
/// the inner journal: the same plain heartbeat arriving within
/// <see cref="_interval"/> of the one already written, carrying no new
/// significance. It passes a journal object and answers no question about one.
/// </summary>
public sealed class ThrottledProgressJournal : IJobJournal, IDisposable
{
    private readonly IJobJournal _inner;
    private readonly TimeSpan _interval;
    private readonly LocalJobTracker _jobs = new();
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds, per job, the time and significance of the last plain progress actually forwarded;
    /// read and written only under _gate.
    /// </summary>
    private readonly Dictionary<JobId, Written> _last = [];

    public ThrottledProgressJournal(IJobJournal inner, TimeSpan interval)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // A zero interval is accepted and turns dropping off, since no elapsed time is less than
        // zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(interval, TimeSpan.Zero);
        _inner = inner;
        _interval = interval;
    }

    private int _skipped;

    /// <summary>Plain heartbeats deleted so far — for tests and diagnostics.</summary>
    public int SkippedCount => Volatile.Read(ref _skipped);

    public bool Append(JobJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _jobs.Observe(entry);

        if (entry.Kind is JobJournalEntryKind.StateChanged
            && entry.State is { } state && state.IsTerminal())
        {
            // Removing the marker keeps finished jobs out of the map, and the terminal entry
            // itself is never throttled.
            using (_gate.EnterScope()){ _last.Remove(entry.JobId); }
            return _inner.Append(entry);
        }

        // Only plain progress for a job the tracker reports as running here can be dropped;
        // everything else is forwarded as it is.
        if (!JournalShapes.IsPlainProgress(entry) || !_jobs.IsRunningHere(entry.JobId))
            return _inner.Append(entry);

        var significance = Significance.Of(entry.Progress);
        using (_gate.EnterScope())
        {
            // The repeat is dropped only while the marker is *younger* than the
            // interval. A timestamp from another process's wall clock that is
            // older than the marker is read as ageless, so its report is kept.
            if (_last.TryGetValue(entry.JobId, out var written)
                && written.Significance == significance
                && entry.TimestampUtc >= written.At
                && entry.TimestampUtc - written.At < _interval)
            {
                Interlocked.Increment(ref _skipped);
                // A dropped report still returns true, so the caller cannot tell it from a written
                // one.
                return true;
            }
            // With a 10 s interval and a marker at 100 s, an equal report at 104 s is dropped. One
            // at 110 s is forwarded because the gap is not less than the interval, and the marker
            // moves to 110 s. The marker is set before the inner append, which runs outside the
            // lock.
            _last[entry.JobId] = new Written(entry.TimestampUtc, significance);
        }
        return _inner.Append(entry);
    }

    public JournalRead<JournalledJob?> StateOf(JobId id) => _inner.StateOf(id);

    public JournalRead<IReadOnlyList<JobJournalEntry>> HistoryOf(JobId id) => _inner.HistoryOf(id);

    public JournalRead<IReadOnlyList<RentedSubmissionRecord>> RentedSubmissions() => _inner.RentedSubmissions();

    public JournalRead<RentedSubmissionRecord?> RentedSubmissionOf(JobId id) => _inner.RentedSubmissionOf(id);

    public JournalRead<IReadOnlySet<string>> StoresOwnedByUnfinishedRuns() => _inner.StoresOwnedByUnfinishedRuns();

    public bool LibraryAvailable => _inner.LibraryAvailable;

    internal IJobJournal Inner => _inner;

    public void Dispose()
    {
        (_inner as IDisposable)?.Dispose();
    }

    /// <summary>When a report was written, and how much it said.</summary>
    private readonly record struct Written(DateTimeOffset At, Significance Significance);

    /// <summary>
    /// What a progress report states that is worth keeping once. Copying the
    /// <em>lists</em> would rebuild them on every poll and throttle nothing, so
    /// what is kept is their sizes. A stall that <em>clears</em> changes the
    /// stalled flag and is therefore written at once.
    /// </summary>
    private readonly record struct Significance(
        string Phase,
        int PhaseIndex,
        int Epoch,
        int Checkpoints,
        bool Paused,
        bool CreditPaused,
        bool WaitingForGpu,
        bool Stalled,
        bool NeedsOwnerCheck,
        bool Done,
        bool Cancelled,
        string? Error,
        string? RentedStage,
        string? Recommended)
    {
        /// <summary>
        /// Record equality compares field by field, so two reports match when phase, counters,
        /// flags and texts all agree; checkpoints count only by number, and the rented stage by its
        /// string form.
        /// </summary>
        public static Significance Of(JobProgress progress) => new(
            progress.Phase,
            progress.PhaseIndex,
            progress.Epoch,
            progress.Checkpoints.Count,
            progress.Paused,
            progress.CreditPaused,
            progress.WaitingForGpu,
            progress.Stalled,
            progress.NeedsOwnerCheck,
            progress.Done,
            progress.Cancelled,
            progress.Error,
            progress.RentedStage?.ToString(),
            progress.RecommendedCheckpoint);
    }
}
