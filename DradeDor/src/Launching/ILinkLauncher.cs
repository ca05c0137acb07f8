/*
 * Opens a web link outside the app; ProcessLinkLauncher is the app's one implementation.
 */
namespace DradeDor.Licensing;

/// <summary>Opens a link in the default browser.</summary>
public interface ILinkLauncher
{
    /// <summary>Starts opening the link and returns at once.</summary>
    void Open(Uri uri);

    /// <summary>Opens the link off the calling thread, answering whether a handler took it.</summary>
    Task<bool> TryOpenAsync(Uri uri);

    /// <summary>Opens the link, answering whether a handler took it.</summary>
    bool TryOpen(Uri uri);
}
