/*
 * The small contracts the settings screen's download, reclaim and improvements pieces share: what a
 * download gate answers, what the connection costs, a feature's and the improvements' standing, and
 * the plan and outcome of taking back disk space. Written from their callers (DownloadGate,
 * WindowsMeteredConnection, FeatureDownloads, ModelImprovements, FileSystemDiskReclaim).
 */
namespace DradeDor.Sections.Settings;

/// <summary>What <see cref="DownloadGate.Decide"/> answers.</summary>
public enum DownloadGateOutcome
{
    /// <summary>The download may start.</summary>
    Go,
    /// <summary>The drive holds less than the download needs.</summary>
    NeedsSpace,
    /// <summary>The connection may be metered: ask before downloading.</summary>
    AskFirst,
}

/// <summary>What the connection carrying the download costs, as far as the platform knows.</summary>
public enum ConnectionCost
{
    /// <summary>The platform could not say.</summary>
    Unknown,
    /// <summary>Unlimited.</summary>
    Unmetered,
    /// <summary>Charged or capped by use.</summary>
    Metered,
}

/// <summary>Reads whether the current connection is metered.</summary>
public interface IMeteredConnection
{
    /// <summary>The connection's cost; <see cref="ConnectionCost.Unknown"/> when it can't be read.</summary>
    ConnectionCost Read();
}

/// <summary>Where an optional feature's files stand.</summary>
public enum FeatureState
{
    Off,
    AskBeforeDownload,
    NeedsSpace,
    Downloading,
    Paused,
    DidNotFinish,
    NotAllHere,
    Ready,
}

/// <summary>Where the automatic model improvements stand.</summary>
public enum ImprovementsKind
{
    Off,
    NotChecked,
    Checking,
    UpToDate,
    UpdateAvailable,
    AskBeforeDownload,
    AskBeforeLargeDownload,
    NeedsSpace,
    WaitingForWork,
    Downloading,
    Paused,
    Installing,
    Updating,
    UpdatingCalletec,
    DidNotFinish,
}

/// <summary>Which installed things a reclaim removes.</summary>
public enum ReclaimScope
{
    /// <summary>The trained and downloaded models.</summary>
    Models,
    /// <summary>The tools the app installed (Python environments and their runtime).</summary>
    Runtime,
}

/// <summary>What a reclaim would remove: the targets under <see cref="Subtree"/> and their bytes.</summary>
public sealed record ReclaimPlan(ReclaimScope Scope, IReadOnlyList<string> Targets, long Bytes)
{
    /// <summary>The folder looked at.</summary>
    public string? Subtree { get; init; }

    /// <summary>Entries in the folder that were not recognised and are left alone.</summary>
    public int LeftInPlace { get; init; }

    /// <summary>The sentence for the person when the plan is refused.</summary>
    public string? Refusal { get; init; }

    /// <summary>The technical reason for a refusal.</summary>
    public string? RefusalDetail { get; init; }

    /// <summary>True when the plan was refused.</summary>
    public bool IsRefused => Refusal is not null || RefusalDetail is not null;

    /// <summary>True when there is nothing to remove.</summary>
    public bool IsEmpty => Targets.Count == 0;

    /// <summary>A refused plan, carrying no targets.</summary>
    public static ReclaimPlan Refused(ReclaimScope scope, string refusal, string detail) =>
        new(scope, [], 0) { Refusal = refusal, RefusalDetail = detail };
}

/// <summary>What a reclaim did.</summary>
public sealed record ReclaimOutcome(
    ReclaimScope Scope,
    bool Succeeded,
    long FreedBytes,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Kept,
    IReadOnlyList<string?> Lines,
    IReadOnlyList<string> TechnicalLines);

/// <summary>Plans and removes what the app installed, to take back disk space.</summary>
public interface IDiskReclaim
{
    /// <summary>What removing <paramref name="scope"/> would take away.</summary>
    ReclaimPlan Plan(ReclaimScope scope);

    /// <summary>Removes what <paramref name="plan"/> lists.</summary>
    Task<ReclaimOutcome> RemoveAsync(ReclaimPlan plan, IProgress<string>? technical, CancellationToken cancellationToken);
}

/// <summary>Measures a folder.</summary>
public interface IDirectorySizeProbe
{
    /// <summary>The bytes under <paramref name="folder"/>, or null when it can't be measured.</summary>
    long? TotalBytes(string folder);
}

/// <summary>Sums the lengths of the files under a folder, all the way down.</summary>
public sealed class RecursiveDirectorySizeProbe : IDirectorySizeProbe
{
    /// <inheritdoc />
    public long? TotalBytes(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return null;
        }

        try
        {
            long total = 0;
            foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                total += file.Length;
            }

            return total;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>A live step of a repair or model fetch that the progress card shows (RuntimeRepairLive, ModelFetchLive).</summary>
public abstract record MaintenanceLiveProgress;

/// <summary>
/// What a check, repair or fetch did: plain sentences for the person and, beside them, the
/// technical lines for the record. <see cref="KeptOlder"/> counts the older models left in place
/// because updates were not taken.
/// </summary>
public sealed record MaintenanceReport(bool Succeeded, IReadOnlyList<string> Lines)
{
    public IReadOnlyList<string> TechnicalLines { get; init; } = [];

    public int KeptOlder { get; init; }
}
