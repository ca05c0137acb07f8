namespace Calletec.Infrastructure.Journal;

/// <summary>
/// The database's sync mode as the owner chose it.
/// </summary>
public enum SqliteDurability
{
    /// <summary>The database's own "NORMAL" — the default, and right for almost every install.</summary>
    Normal,

    /// <summary>
    /// The database's own "FULL" — syncs on every write rather than only at checkpoints,
    /// so a power loss can never reorder the journal ahead of the snapshots it mentions.
    ///
    /// Only claimable where <see cref="SqliteStore.FullDurabilityAchievable"/> says so:
    /// on WSL the difference between the two modes has been measured to be nothing at
    /// all, which would let the toggle promise durability it cannot deliver.
    /// </summary>
    Full
}
