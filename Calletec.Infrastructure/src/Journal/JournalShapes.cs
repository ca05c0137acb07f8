/*
 * Picks out progress entries that carry only a progress value, with no job kind or parameters
 * attached.
 */
using Calletec;

namespace Calletec.Infrastructure.Journal;

internal static class JournalShapes
{
    /// <summary>A progress entry that carries nothing but the progress.</summary>
    public static bool IsPlainProgress(JobJournalEntry entry) =>
        entry.Kind == JobJournalEntryKind.Progress
        && entry.Progress is not null
        && entry.JobKind is null
        && entry.Parameters is null;
}
