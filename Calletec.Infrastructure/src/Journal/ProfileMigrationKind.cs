namespace Calletec.Infrastructure.Journal;

/// <summary>
/// What a migration record reports, and what a settings read repairs.
/// </summary>
public enum ProfileMigrationKind
{
    /// <summary>This upgrade completed the move from the folder beside the old home to the profile's own folder.</summary>
    OldHomeMoved,
    /// <summary>
    /// The repair discarded this build's partial new home and put the one the
    /// previous version moved away back where it was.
    /// </summary>
    RepairRollbackRescued,
    /// <summary>
    /// A keep-prompt answer read from where an interrupted version left it.
    /// Thereafter it is the ordinary older data home.
    /// </summary>
    KeptTreeMoved,
    /// <summary>A row an interrupted move left at the old home was copied to the profile; the old copy is never deleted.</summary>
    RecordsSettled,
    /// <summary>
    /// A long-running setting or rent missing at its data home was read from the
    /// synced folder. The synced copy is only seeded — never deleted — so the
    /// per-device helpers stay independent.
    /// </summary>
    RoamingCopied,
}
