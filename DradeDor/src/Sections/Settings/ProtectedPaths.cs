/*
 * The places a removal must never reach: the app's own data folder (settings, licence, journal),
 * the data root itself and the projects folder where the person's likenesses live. A folder or a
 * target is refused when it is one of them, holds one of them, or lies inside the projects folder.
 */
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Sections.Settings;

/// <summary>Guards what the person made and what Calletec must keep from any removal.</summary>
public static class ProtectedPaths
{
    /// <summary>
    /// Why removing <paramref name="subtree"/> or any of <paramref name="targets"/> would reach
    /// something that must stay, or null when nothing protected is touched.
    /// </summary>
    public static string? Refusal(string subtree, IReadOnlyList<string> targets, IAppDataPaths paths, DataRootLayout layout)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(layout);

        (string Path, string What)[] kept =
        [
            (paths.Root, "the app data folder, which holds your settings and your licence"),
            (paths.JournalPath, "the job history"),
            (paths.JournalDatabasePath, "the job history"),
            (layout.Root, "the data root"),
            (layout.ProjectsRoot, "the projects folder, which holds your likenesses"),
        ];

        foreach (var place in (string[])[subtree, .. targets])
        {
            if (string.IsNullOrWhiteSpace(place))
                continue;
            foreach (var (path, what) in kept)
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                // The models and tools folders may sit inside the data root or the app data folder,
                // so only being or holding those is refused; nothing inside the projects folder
                // is Calletec's to remove.
                bool inside = OwnedPath.Same(path, layout.ProjectsRoot) && OwnedPath.IsInside(place, path);
                if (OwnedPath.IsSameOrInside(path, place) || inside)
                    return $"{place} is or holds {what} ({path}).";
            }
        }
        return null;
    }

    /// <summary>The folders under <paramref name="projectsRoot"/> that belong to one likeness.</summary>
    public static IReadOnlyList<string> FoldersOwnedBy(string projectsRoot, string likenessId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessId);
        // An id that is not one plain folder name could reach outside the projects folder.
        if (likenessId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || likenessId is "." or "..")
            return [];
        // A project folder is named "<name>-<id>" (WizardProjectDocument), as the retirement screen matches it, or "<id>".
        return Directory.Exists(projectsRoot)
            ? Directory.EnumerateDirectories(projectsRoot)
                .Where(folder => Path.GetFileName(folder) is var leaf
                    && (leaf == likenessId || leaf.EndsWith("-" + likenessId, StringComparison.OrdinalIgnoreCase)))
                .ToList()
            : [];
    }
}
