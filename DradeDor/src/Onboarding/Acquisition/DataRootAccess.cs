using System;
using System.IO;
using System.Linq;

namespace DradeDor.Onboarding.Acquisition;

// Judges who a data root belongs to and keeps a root the app made private to this account.
internal static class DataRootAccess
{
    public enum RootVerdict { Unknown, Whole, Shared }

    public static string LogLine(string folder, string reason, DateTimeOffset at) =>
        $"{at:O}\t{folder}\t{reason}";

    // Whole: a real folder (no link) holding only folders; Shared: files of others or a link; Unknown: unreadable.
    public static RootVerdict? JudgeRoot(string root, bool followLinks)
    {
        try
        {
            var info = new DirectoryInfo(root);
            if (info.LinkTarget is not null)
                return followLinks ? RootVerdict.Shared : RootVerdict.Unknown;
            return info.EnumerateFiles().Any() ? RootVerdict.Shared : RootVerdict.Whole;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return RootVerdict.Unknown;
        }
    }

    // A root the app made is kept readable by this account alone; returns the trouble, or null.
    public static string? Repair(DataRootLayout layout, bool madeByCalletec)
    {
        if (!madeByCalletec || OperatingSystem.IsWindows() || !Directory.Exists(layout.Root))
            return null;
        const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        try
        {
            if (File.GetUnixFileMode(layout.Root) != Private)
                File.SetUnixFileMode(layout.Root, Private);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return e.Message;
        }
    }

    // A link (symlink or junction) where a folder of the data root should be.
    public static bool IsALink(string path)
    {
        try
        {
            return new DirectoryInfo(path).LinkTarget is not null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    // A folder that holds nothing but folders, and is no link itself: one Calletec may take as its root.
    public static bool IsCalletecsWhole(string root) =>
        JudgeRoot(root, followLinks: true) == RootVerdict.Whole;

    // Why an existing folder cannot be this account's to keep work in; null when it can (or is not there).
    public static string? NotThisAccountsFolder(string folder)
    {
        if (!Directory.Exists(folder))
            return null;
        if (IsALink(folder))
            return $"{folder} is a link to another place.";
        return JudgeRoot(folder, followLinks: false) == RootVerdict.Unknown
            ? $"{folder} cannot be read by this account."
            : null;
    }

    // The folders of the layout directly under its root (the runtime, models and projects unless moved elsewhere).
    public static IEnumerable<string> SubtreesDirectlyUnder(DataRootLayout layout) =>
        new[] { layout.RuntimeRoot, layout.ModelsRoot, layout.ProjectsRoot }
            .Where(folder => string.Equals(
                Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(layout.Root)),
                StringComparison.Ordinal));

    // The links that stand in the layout's own folders now.
    public static IReadOnlySet<string> OwnLinksIn(DataRootLayout layout) =>
        SubtreesDirectlyUnder(layout).Prepend(layout.Root).Where(IsALink).ToHashSet(StringComparer.Ordinal);

    // Something planted where the layout's folders go (a link to another place); the first one, or null.
    public static string? PlantedIn(DataRootLayout layout) =>
        SubtreesDirectlyUnder(layout).Prepend(layout.Root).FirstOrDefault(IsALink);

    // After creating the layout: a link that was not there before, or a folder this call made that is
    // now a link, means someone else took it; the first such folder, or null.
    public static string? NotTakeableIn(DataRootLayout layout, IReadOnlySet<string> priorLinks, bool stayingPut, IReadOnlySet<string> made)
    {
        foreach (var folder in SubtreesDirectlyUnder(layout).Prepend(layout.Root))
        {
            if (!IsALink(folder))
                continue;
            if (made.Contains(folder) || !(stayingPut && priorLinks.Contains(folder)))
                return folder;
        }

        return null;
    }

    // Creates a new root readable by this account alone; false when it cannot be made so.
    public static bool CreatePrivate(string root)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Directory.CreateDirectory(root);
            else
                Directory.CreateDirectory(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Keeps a root of ours private to this account; returns the trouble, or null.
    public static string? Protect(DataRootLayout layout, bool ours) => Repair(layout, ours);
}
