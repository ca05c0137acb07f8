using System.IO;

namespace DradeDor.Wizard.FolderBrowsing;

/// <summary>Where the folder browser and the viewers read photographs from.</summary>
public interface IFolderBrowseSource
{
    /// <summary>Opens the file for reading, or returns null when it can't be opened.</summary>
    Stream? OpenRead(string path);
}

/// <summary>Reads photographs straight from the local file system.</summary>
public sealed class FileSystemFolderBrowseSource : IFolderBrowseSource
{
    public Stream? OpenRead(string path)
    {
        try { return File.OpenRead(path); }
        catch (IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
    }
}
