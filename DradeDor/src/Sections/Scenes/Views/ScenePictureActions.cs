/*
 * Connects scene images to the operating system. ExportAsync asks for a destination folder through
 * the host's top-level storage provider and hands the choice to the view model. CopyAsync puts an
 * image on the host's clipboard and reports the outcome as a status toast. Both need the host
 * control to sit under a top-level, since that is where the picker and the clipboard are found.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using DradeDor.Navigation;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>
/// The OS-side half of an image's actions: picking a folder to export into and copying to the
/// clipboard. The host control anchors the folder picker and the clipboard lookup.
/// </summary>
internal static class ScenePictureActions
{
    // Said when a copy does not land.
    internal const string CopyFailedCopy = "The scene could not be copied.";

    /// <summary>Ask where, then let the view model finish it: its own status says how it went.</summary>
    internal static async Task ExportAsync(Control host, ScenesViewModel vm, SceneImage image, SceneExportFormat format)
    {
        // An export already under way gets no second one.
        if (vm.IsExporting)
        {
            return;
        }

        // A cancelled folder pick cancels the export instead.
        var destination = await PickFolderAsync(host, "Save a copy").ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(destination))
        {
            // A host with no top-level, or a folder with no local path, also yields null here and
            // is handled like a cancelled pick.
            vm.CancelExportSceneCommand.Execute(null);
            return;
        }
        await vm.ExportSceneAsync(image, destination, format).ConfigureAwait(true);
    }

    internal static async Task CopyAsync(Control host, ScenesViewModel vm, SceneImage image)
    {
        var clipboard = TopLevel.GetTopLevel(host)?.Clipboard;
        if (clipboard is null)
        {
            vm.Status.Post(CopyFailedCopy, ToastSeverity.Error);
            return;
        }
        try
        {
            var surface = new FileSceneClipboard();
            await surface.CopyAsync(image, clipboard).ConfigureAwait(true);
            vm.Status.Post($"Copied {image.FileName} to the clipboard.", ToastSeverity.Success);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation posts the same error toast; a cancellation is passed
            // on to the caller.
            vm.Status.Post(CopyFailedCopy, ToastSeverity.Error);
        }
    }

    internal static async Task<string?> PickFolderAsync(Control host, string title)
    {
        var top = TopLevel.GetTopLevel(host);
        if (top is null)
        {
            return null;
        }
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        }).ConfigureAwait(true);
        // Only the first chosen folder is used, and TryGetLocalPath gives null when the folder has
        // no local file-system path.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
