/*
 * Compares paths the app owns the way this platform's file system does: each is made full (and
 * loses a trailing separator) before the comparison, and case is folded where the file system
 * folds it.
 */
namespace DradeDor.Sections.Settings;

/// <summary>Path comparisons for the folders the app owns.</summary>
public static class OwnedPath
{
    private static readonly StringComparison Comparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The full path, without a trailing separator.</summary>
    public static string Full(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        return full.Length > (root?.Length ?? 0) ? Path.TrimEndingDirectorySeparator(full) : full;
    }

    /// <summary>Whether the two paths name the same place.</summary>
    public static bool Same(string a, string b) => string.Equals(Full(a), Full(b), Comparison);

    /// <summary>Whether <paramref name="path"/> lies strictly inside <paramref name="folder"/>.</summary>
    public static bool IsInside(string path, string folder)
    {
        var full = Full(path);
        var container = Full(folder);
        var prefix = container.EndsWith(Path.DirectorySeparatorChar) ? container : container + Path.DirectorySeparatorChar;
        return full.Length > prefix.Length && full.StartsWith(prefix, Comparison);
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies inside it.</summary>
    public static bool IsSameOrInside(string path, string folder) => Same(path, folder) || IsInside(path, folder);
}
