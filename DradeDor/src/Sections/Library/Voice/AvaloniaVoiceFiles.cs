/*
 * The voice screen's file dialogs, through the main window's storage provider, and its "show in
 * folder", through the link launcher opening the file's folder.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using DradeDor.Licensing;

namespace DradeDor.Sections.Library.Voice;

/// <summary>Picks and saves voice files with the system's own dialogs.</summary>
public sealed class AvaloniaVoiceFiles(ILinkLauncher? links) : IVoiceFiles
{
    /// <summary>
    /// Resolves through the classic desktop lifetime's main window; under another lifetime, or
    /// before a main window exists, this is null, and each method then returns null or false
    /// instead of opening a dialog.
    /// </summary>
    private static IStorageProvider? Storage =>
        TopLevel.GetTopLevel((Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow)?.StorageProvider;

    public async Task<string?> PickRecordingAsync()
    {
        if (Storage is not { } storage) return null;
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a recording",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Audio or video")
                {
                    Patterns = ["*.wav", "*.mp3", "*.m4a", "*.flac", "*.ogg", "*.mp4", "*.mov", "*.mkv", "*.webm", "*.avi", "*.m4v", "*.wmv"],
                },
            ],
        }).ConfigureAwait(true);
        // Only the first pick counts because AllowMultiple is false; a file without a local path
        // comes back null, just like a cancelled dialog.
        return picked.Count == 0 ? null : picked[0].TryGetLocalPath();
    }

    public async Task<bool> SaveCopyAsync(string source, string suggestedName)
    {
        if (Storage is not { } storage) return false;
        // The default extension comes from the source, so "take.wav" suggests "wav" once the dot
        // is trimmed.
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save a copy",
            SuggestedFileName = suggestedName,
            DefaultExtension = Path.GetExtension(source).TrimStart('.'),
        }).ConfigureAwait(true);
        // A null file means the save dialog was cancelled.
        if (file is null) return false;
        await using var from = File.OpenRead(source);
        await using var to = await file.OpenWriteAsync().ConfigureAwait(true);
        await from.CopyToAsync(to).ConfigureAwait(true);
        return true;
    }

    public void ShowInFolder(string path)
    {
        // The path is made full first so a relative name still has a folder; a root path has none,
        // and nothing opens.
        if (links is null || Path.GetDirectoryName(Path.GetFullPath(path)) is not { } folder) return;
        links.Open(new Uri(folder + Path.DirectorySeparatorChar));
    }
}
