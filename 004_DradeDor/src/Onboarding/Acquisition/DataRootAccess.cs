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
}
