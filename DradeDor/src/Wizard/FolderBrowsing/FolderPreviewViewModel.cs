/*
 * The folder the person chooses photographs from: the picker asks for the folder, and the preview
 * counts the photographs and videos in it, beside how many the set already holds.
 */
using Calletec.Core.Analysis;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Wizard.FolderBrowsing;

/// <summary>The chosen folder of photographs.</summary>
public sealed partial class FolderPreviewViewModel : ObservableObject
{
    public const string PickerTitle = "Choose a folder of photographs";

    private readonly IFolderPicker? _picker;

    public FolderPreviewViewModel(IFolderPicker? picker = null) => _picker = picker;

    /// <summary>How many photographs the set held when the folder was asked for.</summary>
    [ObservableProperty]
    private int _existingCount;

    /// <summary>How many photographs and videos the chosen folder holds.</summary>
    [ObservableProperty]
    private int _imageCount;

    /// <summary>The folder chosen last, or null.</summary>
    [ObservableProperty]
    private string? _folder;

    /// <summary>Whether the preview of a folder stands open over the page.</summary>
    [ObservableProperty]
    private bool _isOpen;

    /// <summary>Asks for a folder and counts what is in it; null when none was chosen.</summary>
    public async Task<string?> PickAsync()
    {
        var folder = _picker is null ? null : await _picker.PickFolderAsync(PickerTitle).ConfigureAwait(true);
        if (folder is null)
        {
            return null;
        }

        Folder = folder;
        ImageCount = CountIn(folder);
        return folder;
    }

    /// <summary>The photographs and videos directly in <paramref name="folder"/>.</summary>
    public static int CountIn(string folder)
    {
        try
        {
            return Directory.EnumerateFiles(folder)
                .Count(path => PhotographFormats.IsAccepted(path) || JobProjectImportService.IsVideo(path));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
