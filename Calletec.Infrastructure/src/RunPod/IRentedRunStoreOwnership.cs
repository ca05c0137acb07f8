using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Which stores something on this computer still owns: a run that has not finished, or a claim
/// taken while a store is being made or proven. Nothing owned is ever swept.
/// </summary>
public interface IRentedRunStoreOwnership
{
    /// <summary>Whether the volume is owned by an unfinished run or a claim.</summary>
    bool IsLive(string volumeId);

    /// <summary>Every owned volume; unreadable when the record of runs cannot be read.</summary>
    JournalRead<IReadOnlySet<string>> LiveVolumeIds();

    /// <summary>Claims a store until <see cref="Release"/>.</summary>
    void Reserve(RentedRunStore store);

    /// <summary>Hands back a claim; a volume not claimed is left as it is.</summary>
    void Release(string volumeId);
}
