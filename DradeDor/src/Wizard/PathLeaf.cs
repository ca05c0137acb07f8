/*
 * The last part of a path, as a person is shown it: a file's name with its extension, or the
 * folder's own name when the path ends in a separator.
 */
namespace DradeDor.Wizard;

/// <summary>The name a path is shown by.</summary>
public static class PathLeaf
{
    public static string Of(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        var leaf = Path.GetFileName(trimmed);
        return leaf.Length > 0 ? leaf : trimmed;
    }
}
