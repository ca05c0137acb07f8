/*
 * Where the record of the running training lives between app sessions. Current is null when no
 * run is recorded or the record could not be read; IsUnreadable tells the second case apart.
 */
namespace DradeDor.Ceremony.Passage;

/// <summary>The stored record of the training run in flight.</summary>
public interface IPassageRecordStore
{
    /// <summary>The recorded run, or null.</summary>
    PassageRecord? Current { get; }

    /// <summary>True when a record is there but could not be read.</summary>
    bool IsUnreadable { get; }

    /// <summary>Raised after the record was written, cleared or set aside.</summary>
    event EventHandler? Changed;

    /// <summary>Records a newly started run, replacing any earlier record.</summary>
    void Begin(PassageRecord record);

    /// <summary>Forgets the recorded run.</summary>
    void Clear();

    /// <summary>Moves an unreadable record aside; false when it could not be moved.</summary>
    bool SetAsideUnreadable();
}
