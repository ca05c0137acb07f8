/*
 * Where the library's buttons lead: opening a likeness on Scenes and training it again are the
 * shell's to do, so the library hands them on.
 */
namespace DradeDor.Sections.Library;

/// <summary>Takes a library entry to the screen that opens or retrains it.</summary>
public interface ILibraryRouter
{
    /// <summary>Opens the likeness.</summary>
    void Open(LibraryEntry entry);

    /// <summary>Starts training the likeness again.</summary>
    void Retrain(LibraryEntry entry);
}

/// <summary>A router with nowhere to go: the buttons do nothing.</summary>
public sealed class NoOpLibraryRouter : ILibraryRouter
{
    public void Open(LibraryEntry entry) { }

    public void Retrain(LibraryEntry entry) { }
}
