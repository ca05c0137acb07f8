namespace Calletec.Infrastructure.Install;

/// <summary>How, or with what help, an installation was found.</summary>
public enum InstallFoundBy
{
    /// <summary>By the named folder under the roaming folder.</summary>
    DefaultFolder,

    /// <summary>By the Installed apps entry's pointer, and only after the entry was proven ours.</summary>
    InstalledAppsEntry,

    /// <summary>By one of the older folders that marked its own path.</summary>
    OlderFolder,

    /// <summary>
    /// By the data home's record of an installation whose own marker survived a
    /// crash mid-uninstall: what is written there precisely so a half-removed
    /// tree is reported as one rather than invisible.
    /// </summary>
    InterruptedRepair
}
