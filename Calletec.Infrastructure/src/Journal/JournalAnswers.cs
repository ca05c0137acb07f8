/*
 * Answers questions about jobs by folding a list of journal records in the order given, with no
 * state kept between calls. StateOf rebuilds one job's kind, state, progress and timestamps from
 * the records whose ID matches. RentedSubmissionOf and RentedSubmissions pick out the records that
 * RentedSubmissionRecord.TryRead recognizes. StoresOwnedByUnfinishedRuns pairs the volume of each
 * rented submission with that job's latest state and keeps the volumes whose runs are not
 * terminal.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Serialization;
using Calletec.Infrastructure.Storage;

namespace Calletec.Infrastructure.Journal;

internal static class JournalAnswers
{
    /// <summary>
    /// Folds one ID's records, oldest first: the newest <c>kind=Submitted</c> gives the job's kind and
    /// submission time, the newest <c>kind=StateChanged</c> that carries a state gives its state (and
    /// any error it carries), and the newest <c>kind=Progress</c> its progress.
    /// </summary>
    public static JournalledJob? StateOf(JobId id, IReadOnlyList<JobJournalEntry> records)
    {
        if (records.Count == 0)
        {
            return null;
        }

        string? kind = null;
        // A job stays Queued until a state change that carries a state is seen.
        var state = JobState.Queued;
        JobProgress? progress = null;
        DateTimeOffset? submittedAtUtc = null;
        DateTimeOffset? updatedAtUtc = null;
        foreach (var record in records)
        {
            if (record.JobId != id)
            {
                continue;
            }

            // Every record of the job moves the update time, even a state change with no state.
            updatedAtUtc = record.TimestampUtc;
            switch (record.Kind)
            {
                case JobJournalEntryKind.Submitted:
                    kind = record.JobKind;
                    submittedAtUtc = record.TimestampUtc;
                    break;
                case JobJournalEntryKind.StateChanged:
                    // A state change that carries no state changes nothing, its error included.
                    if (record.State is not { } state_)
                    {
                        break;
                    }

                    state = state_;

                    // The error travels with the state that it came with.
                    if (record.Error is not null)
                    {
                        // The error is laid over the current progress, or over a fresh JobProgress
                        // if there is none yet; a later Progress record replaces the whole
                        // progress, error included.
                        progress = (progress ?? new JobProgress()) with { Error = record.Error };
                    }

                    break;
                // A Progress record without progress is skipped, and the earlier progress is kept.
                case JobJournalEntryKind.Progress when record.Progress is { } withProgress:
                    progress = withProgress;
                    break;
            }
        }

        // A non-empty list with no record for this ID still gives a JournalledJob, in the Queued
        // state and with null kind and timestamps.
        return new JournalledJob(id, kind, state, progress, submittedAtUtc, updatedAtUtc);
    }

    public static RentedSubmissionRecord? RentedSubmissionOf(IReadOnlyList<JobJournalEntry> records)
    {
        foreach (var record in records)
        {
            if (RentedSubmissionRecord.TryRead(record, out var rented))
            {
                // The first recognized record in list order is returned, not the newest.
                return rented;
            }
        }

        return null;
    }

    public static IReadOnlyList<RentedSubmissionRecord> RentedSubmissions(IReadOnlyList<JobJournalEntry> records)
    {
        var rented = new List<RentedSubmissionRecord>();
        foreach (var record in records)
        {
            if (RentedSubmissionRecord.TryRead(record, out var encodedRental))
            {
                // Every recognized record is kept in list order, duplicates included.
                rented.Add(encodedRental);
            }
        }

        return rented;
    }

    /// <summary>
    /// The volume names whose rented runs have not reached a terminal state: a submitted rental with
    /// no state change since, or whose last state change is not terminal.
    /// </summary>
    public static IReadOnlySet<string> StoresOwnedByUnfinishedRuns(IReadOnlyList<JobJournalEntry> records)
    {
        var stores = new Dictionary<JobId, string>();
        var states = new Dictionary<JobId, JobState>();
        foreach (var record in records)
        {
            switch (record.Kind)
            {
                case JobJournalEntryKind.Submitted:
                    // Submissions without a rented-run store are ignored, so their state changes
                    // never matter.
                    if (RentedRunStore.TryRead(record.Parameters, out var store))
                    {
                        // A later submission of the same job replaces its volume, and a new run
                        // after a terminal one starts again as Queued.
                        if (stores.ContainsKey(record.JobId)
                            && states.TryGetValue(record.JobId, out var previous)
                            && previous.IsTerminal())
                        {
                            states[record.JobId] = JobState.Queued;
                        }

                        stores[record.JobId] = store.VolumeId;
                        // TryAdd keeps a state already seen, so a state change recorded before the
                        // submission still counts.
                        states.TryAdd(record.JobId, JobState.Queued);
                    }

                    break;
                case JobJournalEntryKind.StateChanged when record.State is { } state:
                    states[record.JobId] = state;
                    break;
            }
        }

        // Ordinal comparison: two jobs on one volume give it once, and names that differ only in
        // case stay distinct.
        var owned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, store) in stores)
        {
            // A volume is reported while any job using it is unfinished, so one finished job does
            // not release a volume that another job still uses.
            if (!states.TryGetValue(id, out var state) || !state.IsTerminal())
            {
                owned.Add(store);
            }
        }

        return owned;
    }
}
