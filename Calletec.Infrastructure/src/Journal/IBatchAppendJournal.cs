namespace Calletec.Infrastructure.Journal;

/// <summary>
/// Append several entries through one store operation.
/// The host remains the sole writer. This seam lets an NDJSON journal use its
/// serialized bounded compaction and lets the real store use one transaction.
/// </summary>
public interface IBatchAppendJournal
{
    /// <summary>
    /// Appends entries in the supplied order through the same durable host authority.
    /// </summary>
    void AppendBatch(IReadOnlyList<JobJournalEntry> entries);
}
