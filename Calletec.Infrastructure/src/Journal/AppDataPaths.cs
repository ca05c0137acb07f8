/*
 * Where the application keeps its profile: settings, licence, journal and the data-root record
 * that points at the (possibly larger, possibly elsewhere) work folder for projects and models.
 * The profile folder is resolved once per process, by the first rung that applies: the
 * CALLETEC_DATA_ROOT setting, then the platform's data home (XDG_DATA_HOME or the local
 * application-data folder) under "Calletec". A folder inside an AppImage's temporary mount is never
 * taken, since it vanishes when the program exits.
 */
namespace Calletec.Infrastructure.Journal;

/// <summary>One step the profile resolution took to move or settle older records.</summary>
public sealed record ProfileMigration(ProfileMigrationKind Kind, bool Succeeded, string? Detail = null);

/// <summary>Which profile folder a process resolved, by which rung, and what it moved to get there.</summary>
public sealed record ProfileResolution(string Root, ProfileRung Rung, IReadOnlyList<ProfileMigration> Migrations);

public sealed class AppDataPaths : IAppDataPaths
{
    public const string RootVariable = "CALLETEC_DATA_ROOT";

    private const string ProductFolder = "Calletec";

    private static readonly Lazy<ProfileResolution> First = new(Resolve);

    public AppDataPaths()
        : this(First.Value.Root)
    {
    }

    public AppDataPaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    public string JournalPath => Path.Combine(Root, "jobs", "journal.jsonl");

    public string JournalDatabasePath => Path.Combine(Root, "jobs", "journal.db");

    /// <summary>The profile folder this process resolved first, and how.</summary>
    public static ProfileResolution FirstDefaultResolution => First.Value;

    /// <summary>The profile folder the application uses when nothing overrides it.</summary>
    public static string DefaultRoot => First.Value.Root;

    /// <summary>Whether <paramref name="path"/> lies in a running AppImage's temporary mount.</summary>
    public static bool IsEphemeralAppImageExtract(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || OperatingSystem.IsWindows())
        {
            return false;
        }

        var full = Path.GetFullPath(path);
        var mount = Environment.GetEnvironmentVariable("APPDIR");
        if (!string.IsNullOrEmpty(mount) && IsUnder(full, Path.GetFullPath(mount)))
        {
            return true;
        }

        var temp = Path.GetFullPath(Path.GetTempPath());
        return IsUnder(full, temp)
            && Path.GetRelativePath(temp, full).Split(Path.DirectorySeparatorChar)[0].StartsWith(".mount_", StringComparison.Ordinal);
    }

    /// <summary>The work folder beside the application's own folder ("&lt;app&gt;/../CalletecWork").</summary>
    public static string DefaultWorkRoot(string appDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDirectory);
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory))) ?? appDirectory;
        return Path.Combine(parent, ProductFolder + "Work");
    }

    public static bool IsDefaultInstallWorkRoot(string root, string appDirectory)
        => HostPaths.AreEqual(root, DefaultWorkRoot(appDirectory));

    /// <summary>A work folder an earlier install left inside the application's own folder, when it holds models.</summary>
    public static string? TryOnDiskLegacyWorkRoot(string appDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDirectory);
        var legacy = Path.Combine(Path.GetFullPath(appDirectory), "work");
        return HasStagedModels(legacy) ? legacy : null;
    }

    /// <summary>Whether a folder holds at least one staged model file under its "models" folder.</summary>
    public static bool HasStagedModels(string root)
    {
        try
        {
            var models = Path.Combine(root, "models");
            return Directory.Exists(models)
                && Directory.EnumerateFiles(models, "*", SearchOption.AllDirectories)
                    .Any(file => !file.EndsWith(".part", StringComparison.Ordinal) && !file.EndsWith(".part.meta", StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>A leftover root is preferred only when it has models and the current one has none.</summary>
    public static bool ShouldPreferLegacyModels(string existing, string preferred)
        => !HasStagedModels(existing) && HasStagedModels(preferred);

    public static bool ShouldPreferOnDiskLegacyModels(string existing, string legacy)
        => ShouldPreferLegacyModels(existing, legacy);

    private static ProfileResolution Resolve()
    {
        var fromSetting = Environment.GetEnvironmentVariable(RootVariable);
        if (!string.IsNullOrWhiteSpace(fromSetting))
        {
            return new ProfileResolution(Path.GetFullPath(fromSetting), ProfileRung.EnvironmentVariable, []);
        }

        var dataHome = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        if (string.IsNullOrEmpty(dataHome))
        {
            dataHome = Path.Combine(Directory.GetCurrentDirectory(), ".calletec");
            return new ProfileResolution(Path.GetFullPath(Path.Combine(dataHome, ProductFolder)), ProfileRung.Fresh, []);
        }

        var root = Path.GetFullPath(Path.Combine(dataHome, ProductFolder));
        return new ProfileResolution(root, Directory.Exists(root) ? ProfileRung.DataHome : ProfileRung.Fresh, []);
    }

    private static bool IsUnder(string path, string folder)
    {
        var relative = Path.GetRelativePath(folder, path);
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }
}
