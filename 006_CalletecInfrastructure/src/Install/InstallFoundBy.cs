namespace Calletec.Infrastructure.Install;

/// <summary>How, or with what help, an installation was found.</summary>
public enum InstallFoundBy
{
    /// <summary>By the named folder under the roaming folder (NZ_VERSIONS_PLAN §5.2).</summary>
    DefaultFolder,

    /// <summary>By the Installed apps entry's pointer, and only after the entry was proven ours (§5.2).</summary>
    InstalledAppsEntry,

    /// <summary>By one of the older folders that marked its own path (§5.6).</summary>
    OlderFolder,

    /// <summary>
    /// By the data home's record of an installation whose own marker survived a
    /// crash mid-uninstall: what §5.3 writes there precisely so a half-removed
    /// tree is reported as one rather than invisible.
    /// </summary>
    InterruptedRepair
}
