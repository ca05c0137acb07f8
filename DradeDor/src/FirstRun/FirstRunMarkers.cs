/*
 * The first-run markers: empty-named files in <data root>/setup/ that record a finished setup
 * part (.runtime-ready, .models-ready, .preparing-ready, ...). Each holds the UTC time it was
 * written; only its presence is read.
 */
using System.Globalization;
using Calletec.Infrastructure.Install;
using Calletec.Infrastructure.Journal;

namespace DradeDor.FirstRun;

/// <summary>Writes, reads and clears the first-run markers.</summary>
public static class FirstRunMarkers
{
    /// <summary>The chosen data root is in place.</summary>
    public const string DataRootReady = ".data-root-ready";

    /// <summary>The tools (Python runtime) are installed.</summary>
    public const string RuntimeReady = ".runtime-ready";

    /// <summary>The models are staged.</summary>
    public const string ModelsReady = ".models-ready";

    /// <summary>Preparing walked through to Ready.</summary>
    public const string PreparingReady = SetupMarkerNames.Preparing;

    /// <summary>The owner chose to finish setting up later.</summary>
    public const string SetupLater = ".setup-later";

    /// <summary>The marker's path: <c>&lt;root&gt;/setup/&lt;name&gt;</c>.</summary>
    public static string PathFor(IAppDataPaths paths, string name)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return PathFor(paths.Root, name);
    }

    internal static string PathFor(string root, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // A marker is a bare file name; a name that reaches into another folder is refused.
        if (name.IndexOfAny(['/', '\\']) >= 0 || name is "." or "..")
        {
            throw new ArgumentException($"'{name}' is not a marker name.", nameof(name));
        }
        return Path.Combine(root, SetupMarkerNames.Folder, name);
    }

    /// <summary>Writes the marker, making the setup folder when needed.</summary>
    public static void Write(IAppDataPaths paths, string name)
    {
        var path = PathFor(paths, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>True when the marker is on disk.</summary>
    public static bool Exists(IAppDataPaths paths, string name) => File.Exists(PathFor(paths, name));

    /// <summary>Removes the marker; one that is not there is left alone.</summary>
    public static void Clear(IAppDataPaths paths, string name)
    {
        var path = PathFor(paths, name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
