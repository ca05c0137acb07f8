/*
 * Common contract for both journals: Append reports whether the entry was stored, and every query
 * result is wrapped in JournalRead. LibraryAvailable is true unless an implementation overrides
 * it.
 */
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Journal;

public interface IJobJournal
{
    bool LibraryAvailable => true;

    bool Append(JobJournalEntry entry);

    JournalRead<JournalledJob> StateOf(JobId id);

    JournalRead<IReadOnlyList<JobJournalEntry>> HistoryOf(JobId id);

    JournalRead<IReadOnlyList<RentedSubmissionRecord>> RentedSubmissions();

    JournalRead<RentedSubmissionRecord> RentedSubmissionOf(JobId id);

    JournalRead<IReadOnlySet<string>> StoresOwnedByUnfinishedRuns();
}
