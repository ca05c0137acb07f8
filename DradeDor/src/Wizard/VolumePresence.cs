/*
 * Whether the drive a path lives on is there at all: a folder on an unplugged drive is missing
 * for another reason than a folder that was deleted.
 */
namespace DradeDor.Wizard;

/// <summary>The presence of a path's volume.</summary>
public static class VolumePresence
{
    /// <summary>True when the volume <paramref name="path"/> names is not mounted.</summary>
    public static bool IsMissing(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) || !Directory.Exists(root);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return true;
        }
    }
}
