/*
 * Keeps the whole journal in memory and folds each entry into per-job indexes as it arrives, so
 * queries are lookups rather than replays. Every entry goes through Record, which copies its
 * parameter map. Under one lock, Record then updates the flat list, the per-job history, the
 * running state fold, the rented-submission lists and the job-to-volume map. Readers take the same
 * lock and return copies, so callers never hold a live collection.
 */
using System.Threading;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Journal;

public class InMemoryJobJournal : IJobJournal
{
    private readonly Lock _gate = new();
    private readonly List<JobJournalEntry> _entries = [];
    private readonly Dictionary<JobId, List<JobJournalEntry>> _byJob = [];
    private readonly Dictionary<JobId, Fold> _folds = [];
    private readonly List<RentedSubmissionRecord> _rented = [];
    /// <summary>
    /// Holds only the first rented submission seen for each job, while _rented lists all of them.
    /// </summary>
    private readonly Dictionary<JobId, RentedSubmissionRecord> _firstRentedOfJob = [];
    /// <summary>
    /// The volume named by each job's submission and the job's latest state, which together answer
    /// StoresOwnedByUnfinishedRuns.
    /// </summary>
    private readonly Dictionary<JobId, string> _storeOfJob = [];
    private readonly Dictionary<JobId, JobState> _lastStateOfJob = [];

    public InMemoryJobJournal()
    {
    }

    /// <summary>
    /// Rebuilds the indexes by feeding the entries through Record in order, so later entries win
    /// just as they would have when appended live.
    /// </summary>
    public InMemoryJobJournal(IEnumerable<JobJournalEntry> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        foreach (var entry in records)
            Record(entry);
    }

    public IReadOnlyList<JobJournalEntry> Entries
    {
        get
        {
            using var scope = _gate.EnterScope();
            return [.. _entries];
        }
    }

    /// <summary>
    /// Always returns true, because adding to the in-memory lists has no failure path.
    /// </summary>
    public virtual bool Append(JobJournalEntry entry)
    {
        Record(entry);
        return true;
    }

    public virtual JournalRead<JournalledJob> StateOf(JobId id)
    {
        using var scope = _gate.EnterScope();
        // For a job never recorded, null is passed to Read.
        JournalledJob? found = _folds.TryGetValue(id, out var fold)
            ? new JournalledJob(id, fold.Kind, fold.State, fold.LastProgress, fold.SubmittedUtc, fold.LastEventUtc)
            : null;
        return JournalRead<JournalledJob>.Read(found);
    }

    public virtual JournalRead<IReadOnlyList<JobJournalEntry>> HistoryOf(JobId id)
    {
        using var scope = _gate.EnterScope();
        IReadOnlyList<JobJournalEntry> history = _byJob.TryGetValue(id, out var entries)
            ? [.. entries]
            : [];
        return JournalRead<IReadOnlyList<JobJournalEntry>>.Read(history);
    }

    public virtual JournalRead<IReadOnlyList<RentedSubmissionRecord>> RentedSubmissions()
    {
        using var scope = _gate.EnterScope();
        return JournalRead<IReadOnlyList<RentedSubmissionRecord>>.Read([.. _rented]);
    }

    public virtual JournalRead<RentedSubmissionRecord> RentedSubmissionOf(JobId id)
    {
        using var scope = _gate.EnterScope();
        return JournalRead<RentedSubmissionRecord>.Read(_firstRentedOfJob.GetValueOrDefault(id));
    }

    public virtual JournalRead<IReadOnlySet<string>> StoresOwnedByUnfinishedRuns()
    {
        using var scope = _gate.EnterScope();
        var owned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (jobId, volumeId) in _storeOfJob)
        {
            // A missing state would count as unfinished, but Record always adds a state alongside
            // each volume.
            if (!_lastStateOfJob.TryGetValue(jobId, out var state) || !state.IsTerminal())
                owned.Add(volumeId);
        }

        return JournalRead<IReadOnlySet<string>>.Read(owned);
    }

    /// <summary>
    /// Copies the parameter map so that a caller who later mutates its dictionary cannot change the
    /// recorded entry; entries without parameters are kept as they are.
    /// </summary>
    private static JobJournalEntry Snapshot(JobJournalEntry entry)
        => entry.Parameters is null
            ? entry
            : entry with { Parameters = new Dictionary<string, string>(entry.Parameters, StringComparer.Ordinal) };

    private void Record(JobJournalEntry appended)
    {
        ArgumentNullException.ThrowIfNull(appended);
        // The copy is made before taking the lock, so the lock covers only the index updates.
        var entry = Snapshot(appended);
        using var scope = _gate.EnterScope();
        _entries.Add(entry);
        if (!_byJob.TryGetValue(entry.JobId, out var journey))
        {
            journey = [];
            _byJob[entry.JobId] = journey;
        }

        journey.Add(entry);
        if (!_folds.TryGetValue(entry.JobId, out var fold))
        {
            fold = new Fold();
            _folds[entry.JobId] = fold;
        }

        fold.Apply(entry);

        if (RentedSubmissionRecord.TryRead(entry, out var rented))
        {
            _rented.Add(rented);
            _firstRentedOfJob.TryAdd(entry.JobId, rented);
        }

        switch (entry.Kind)
        {
            case JobJournalEntryKind.Submitted:
                // A submission without a readable rented store returns here; its history and fold
                // are already updated, so only the volume map is skipped.
                if (!Calletec.Infrastructure.RunPod.RentedRunStore.TryRead(entry.Parameters, out var rentedStore))
                    return;
                // A new run after a terminal one starts again as Queued.
                if (_storeOfJob.ContainsKey(entry.JobId)
                    && _lastStateOfJob.TryGetValue(entry.JobId, out var previous) && previous.IsTerminal())
                    _lastStateOfJob[entry.JobId] = JobState.Queued;
                _storeOfJob[entry.JobId] = rentedStore.VolumeId;
                // TryAdd keeps any state that arrived earlier, so a StateChanged recorded before
                // its Submitted is not overwritten by Queued.
                _lastStateOfJob.TryAdd(entry.JobId, JobState.Queued);
                break;
            case JobJournalEntryKind.StateChanged:
                if (entry.State is { } state)
                    _lastStateOfJob[entry.JobId] = state;
                break;
        }
    }

    /// <summary>
    /// Running summary of one job, applied in entry order, where the last entry wins for each
    /// field. Example: Submitted at T1 followed by Progress at T2 leaves SubmittedUtc at T1 and
    /// LastEventUtc at T2.
    /// </summary>
    private sealed class Fold
    {
        public string? Kind { get; private set; }

        public JobState State { get; private set; }

        public JobProgress? LastProgress { get; private set; }

        public DateTimeOffset? SubmittedUtc { get; private set; }

        public DateTimeOffset? LastEventUtc { get; private set; }

        public void Apply(JobJournalEntry entry)
        {
            LastEventUtc = entry.TimestampUtc;
            switch (entry.Kind)
            {
                case JobJournalEntryKind.Submitted:
                    Kind = entry.JobKind;
                    SubmittedUtc = entry.TimestampUtc;
                    break;
                case JobJournalEntryKind.StateChanged:
                    if (entry.State is { } state)
                    {
                        State = state;
                        // An error on a state change is merged into the last progress, starting
                        // from an empty JobProgress if none was reported, so StateOf shows it. An
                        // error on an entry without a state is ignored.
                        if (entry.Error is not null)
                            LastProgress = (LastProgress ?? new JobProgress()) with { Error = entry.Error };
                    }

                    break;
                case JobJournalEntryKind.Progress:
                    if (entry.Progress is { } progress)
                        LastProgress = progress;
                    break;
            }
        }
    }
}
