using System.IO;
using Calletec.Infrastructure.Journal;

namespace DradeDor.FirstRun;

// After a setup reset, the folder the old setup used is offered again until a new root is saved.
internal static class SetupReset
{
    private static string FilePath(IAppDataPaths paths) => Path.Combine(paths.Root, "offered-folder.txt");

    public static string? ReadOfferedFolder(IAppDataPaths paths)
    {
        try { return File.Exists(FilePath(paths)) ? File.ReadAllText(FilePath(paths)).Trim() is { Length: > 0 } t ? t : null : null; }
        catch (IOException) { return null; }
    }

    public static void ForgetOfferedFolder(IAppDataPaths paths)
    {
        try { File.Delete(FilePath(paths)); }
        catch (IOException) { }
    }
}
