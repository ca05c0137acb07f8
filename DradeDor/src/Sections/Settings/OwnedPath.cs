/*
 * Path comparisons for the files Calletec owns: full paths with no trailing separator, compared
 * without case on Windows and with case elsewhere.
 */
namespace DradeDor.Sections.Settings;

/// <summary>Compares paths the way this machine's file system does.</summary>
public static class OwnedPath
{
    private static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The full path, with no trailing separator.</summary>
    public static string Full(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>Whether two paths name the same place.</summary>
    public static bool Same(string a, string b) =>
        string.Equals(Full(a), Full(b), Comparison);

    /// <summary>Whether <paramref name="path"/> lies strictly inside <paramref name="folder"/>.</summary>
    public static bool IsInside(string path, string folder)
    {
        string full = Full(path);
        string root = Full(folder);
        return full.Length > root.Length
            && full.StartsWith(root, Comparison)
            && (full[root.Length] == Path.DirectorySeparatorChar || full[root.Length] == Path.AltDirectorySeparatorChar
                || root.EndsWith(Path.DirectorySeparatorChar));
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies inside it.</summary>
    public static bool IsSameOrInside(string path, string folder) =>
        Same(path, folder) || IsInside(path, folder);
}
