/*
 * Shortens a path for display by keeping its volume and final name and dropping the middle once it
 * exceeds 72 characters. For example, a 90-character "C:\...\models" path becomes "C:\...\models"
 * with everything between the volume and the last name removed. If even that is too long, the
 * separator before the name is dropped too. The result is not cut further, so a very long final
 * name can still exceed 72.
 */
using System;
using System.IO;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// Paths as the person is shown them — short enough not to swallow the line they sit on.
/// </summary>
internal static class PathDisplay
{
    /// <summary>
    /// Keeps the volume and the folder that is actually named. The middle of a long path
    /// is the first thing to go.
    /// </summary>
    public static string Compact(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A rooted path is made full; a relative one is shown as given.
        var full = Path.IsPathRooted(path) ? Path.GetFullPath(path) : path;
        if (full.Length <= 72)
        {
            return full;
        }

        var name = Path.GetFileName(full);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root))
        {
            // A path with no root, such as a relative one, is shown whole however long it is.
            return full;
        }

        var volume = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var compacted = $"{volume}{Path.DirectorySeparatorChar}...{Path.DirectorySeparatorChar}{name}";
        return compacted.Length <= 72
            ? compacted
            : $"{volume}{Path.DirectorySeparatorChar}...{name}";
    }
}
