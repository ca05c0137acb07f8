/*
 * The file dialogs and folder windows the voice screen opens.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>Picks, saves and shows voice files.</summary>
public interface IVoiceFiles
{
    /// <summary>Asks for an audio or video recording; <c>null</c> when none was picked.</summary>
    Task<string?> PickRecordingAsync();

    /// <summary>Saves a copy of <paramref name="source"/> where the person chooses.</summary>
    Task<bool> SaveCopyAsync(string source, string suggestedName);

    /// <summary>Shows the file in its folder.</summary>
    void ShowInFolder(string path);
}
