/*
 * Maps a path recorded against a project to a usable file path, preferring the project's source
 * folder over its work folder for relative paths.
 */
using Calletec.Core.Project;

namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// Turns a record's recorded path into a real file path: rooted paths are used as-is, relative
/// paths join the project's source folder, or its work folder when no source folder is set.
/// </summary>
public static class ProjectImagePaths
{
    /// <summary>Resolves <paramref name="imagePath"/> against the project's folders.</summary>
    /// <exception cref="ArgumentNullException">A required argument was null.</exception>
    public static string Resolve(LikenessProject project, string imagePath)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(imagePath);

        // A rooted path already names its file, so neither project folder is consulted.
        if (Path.IsPathRooted(imagePath))
        {
            return imagePath;
        }

        // A whitespace-only SourceFolder counts as unset, so WorkDir is used instead.
        var baseDir = !string.IsNullOrWhiteSpace(project.SourceFolder) ? project.SourceFolder : project.WorkDir;
        // When both folders are blank, the relative path comes back unchanged and resolves against
        // the process's current directory.
        return string.IsNullOrWhiteSpace(baseDir) ? imagePath : Path.Combine(baseDir, imagePath);
    }
}
