/*
 * Compares the folders a sitting's frames are saved in: Key gives a folder one spelling whatever
 * separators or trailing separator it was written with, so two spellings of one folder compare
 * equal (the caller decides the case rule).
 */
namespace Calletec.Core.Rendering.Sittings;

public static class SittingFramePaths
{
    public static string Key(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var unified = folder.Replace('\\', '/');
        var trimmed = unified.TrimEnd('/');
        return trimmed.Length == 0 ? unified : trimmed;
    }
}
