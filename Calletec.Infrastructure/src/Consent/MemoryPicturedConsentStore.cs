/*
 * Keeps consent records in a list in memory, one entry per id. Withdraw and Retire build a stamped
 * copy with a with-expression and hand it to Save, which replaces the entry at its existing index
 * and raises Changed through PicturedConsentChange.Tell. Remove and Move raise Changed only after
 * they have altered the list.
 */
namespace Calletec.Infrastructure.Consent;

using Calletec.Core.Consent;

/// <summary>
/// The in-memory store, for tests.
/// </summary>
internal sealed class MemoryPicturedConsentStore : IPicturedConsentStore
{
    private readonly List<PicturedConsentRecord> _records = [];

    public event EventHandler? Changed;

    public PicturedConsentRecord? Find(string likenessId)
        => _records.LastOrDefault(record => string.Equals(record.LikenessId, likenessId, StringComparison.Ordinal));

    /// <summary>
    /// Returns the list itself, not a copy, so a caller holding it sees later saves and removals.
    /// </summary>
    public IReadOnlyList<PicturedConsentRecord> List() => _records;

    public void Save(PicturedConsentRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(record.LikenessId);

        // Replacing at the found index keeps the record's place in List order; a new id is
        // appended at the end.
        int index = _records.FindIndex(existing =>
            string.Equals(existing.LikenessId, record.LikenessId, StringComparison.Ordinal));
        if (index < 0)
        {
            _records.Add(record);
        }
        else
        {
            _records[index] = record;
        }

        PicturedConsentChange.Tell(Changed, this);
    }

    public PicturedConsentRecord? Withdraw(string likenessId, DateTimeOffset at)
    {
        var record = Find(likenessId);
        // When already withdrawn, the earlier moment stands and the record is returned as it is,
        // with no Save and so no Changed raised.
        if (record is null || record.WithdrawnAtUtc is not null)
        {
            return record;
        }

        var withdrawn = record with { WithdrawnAtUtc = at };
        Save(withdrawn);

        return withdrawn;
    }

    public PicturedConsentRecord? Retire(string likenessId, DateTimeOffset at)
    {
        var record = Find(likenessId);
        // This follows the same rule as Withdraw: the first retirement moment is kept.
        if (record is null || record.RetiredAtUtc is not null)
        {
            return record;
        }

        var retired = record with { RetiredAtUtc = at };
        Save(retired);

        return retired;
    }

    public bool Remove(string likenessId)
    {
        // RemoveAll drops every entry with the id and returns how many went; Changed is raised
        // only when at least one did.
        bool removed = _records.RemoveAll(record =>
            string.Equals(record.LikenessId, likenessId, StringComparison.Ordinal)) > 0;

        if (removed)
        {
            PicturedConsentChange.Tell(Changed, this);
        }

        return removed;
    }

    public PicturedConsentRecord? Move(string fromLikenessId, string toLikenessId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toLikenessId);

        // Moving to the same name changes nothing and raises no Changed.
        if (string.Equals(fromLikenessId, toLikenessId, StringComparison.Ordinal))
        {
            return Find(fromLikenessId);
        }

        var record = Find(fromLikenessId);
        if (record is null)
        {
            return null;
        }

        // The moved record keeps everything but its id, and AwaitsStart is cleared.
        var moved = record with { LikenessId = toLikenessId, AwaitsStart = false };

        int fromIndex = _records.FindIndex(existing =>
            string.Equals(existing.LikenessId, fromLikenessId, StringComparison.Ordinal));
        int toIndex = _records.FindIndex(existing =>
            string.Equals(existing.LikenessId, toLikenessId, StringComparison.Ordinal));

        if (toIndex >= 0)
        {
            _records.RemoveAt(toIndex);
            // Removing the entry at toIndex shifts every later entry down one; with from at 3 and
            // to at 1, the record being moved is now at 2.
            if (fromIndex > toIndex)
            {
                fromIndex--;
            }
        }

        if (fromIndex >= 0)
        {
            _records[fromIndex] = moved;
        }

        PicturedConsentChange.Tell(Changed, this);

        return moved;
    }
}
