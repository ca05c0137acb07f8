/*
 * Which rented stores are owned on this computer: every store an unfinished run in the journal
 * names, and every store claimed in this process while it is made, proven or waiting for its
 * submission to be recorded. Claims live in memory only; the journal is read afresh on each ask,
 * so a run that finishes stops owning its store at once.
 */
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.RunPod;

public sealed class RentedRunStoreOwnership : IRentedRunStoreOwnership
{
    private readonly IJobJournal _journal;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _claims = new(StringComparer.Ordinal);

    public RentedRunStoreOwnership(string appDataRoot, IJobJournal journal, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(appDataRoot);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(clock);
        _journal = journal;
        _clock = clock;
    }

    public bool IsLive(string volumeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        var live = LiveVolumeIds();
        // A journal that cannot be read owns everything it might name: nothing is given up on a
        // guess.
        return live.Unreadable || live.Value.Contains(volumeId);
    }

    public JournalRead<IReadOnlySet<string>> LiveVolumeIds()
    {
        var owned = _journal.StoresOwnedByUnfinishedRuns();
        var all = new HashSet<string>(owned.Value ?? new HashSet<string>(), StringComparer.Ordinal);
        lock (_gate)
        {
            all.UnionWith(_claims.Keys);
        }

        return owned.Unreadable
            ? JournalRead<IReadOnlySet<string>>.CouldNotRead(all)
            : JournalRead<IReadOnlySet<string>>.Read(all);
    }

    public void Reserve(RentedRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        lock (_gate)
        {
            _claims[store.VolumeId] = _clock.GetUtcNow();
        }
    }

    public void Release(string volumeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        lock (_gate)
        {
            _claims.Remove(volumeId);
        }
    }
}
