/*
 * The library screen: every likeness kept on this machine, with rename, open, retrain and delete.
 * Rename goes through the identity store; open and retrain are handed to the router; delete opens
 * the retirement panel as the screen's dialog, and the list is read again when it closes.
 */
using System.Collections.ObjectModel;
using DradeDor.Likeness;
using DradeDor.Sections.Retirement;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Sections.Library;

/// <summary>The list of likenesses kept on this machine.</summary>
public sealed partial class LibraryViewModel : ObservableObject
{
    private readonly ILikenessLibrary _library;
    private readonly ILibraryRouter _router;
    private readonly RetirementViewModelFactory? _retirement;
    private readonly ILikenessIdentityStore? _identities;
    private LibraryEntry? _renaming;

    public LibraryViewModel(ILikenessLibrary library, ILibraryRouter router, RetirementViewModelFactory? retirement = null, ILikenessIdentityStore? identities = null)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(router);
        _library = library;
        _router = router;
        _retirement = retirement;
        _identities = identities;
        Reload();
    }

    public ObservableCollection<LibraryEntry> Entries { get; } = new();

    public bool IsEmpty => Entries.Count == 0;

    [ObservableProperty]
    private bool _isRenaming;

    [ObservableProperty]
    private string _renameText = string.Empty;

    [ObservableProperty]
    private string? _renameHint;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDialogOpen))]
    private object? _dialog;

    public bool IsDialogOpen => Dialog is not null;

    /// <summary>Reads the library again.</summary>
    public void Reload()
    {
        Entries.Clear();
        foreach (var entry in _library.Entries) Entries.Add(entry);
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void Rename(LibraryEntry? entry)
    {
        if (entry is null || !entry.CanRename) return;
        _renaming = entry;
        RenameText = entry.Name;
        RenameHint = null;
        IsRenaming = true;
    }

    [RelayCommand]
    private void ConfirmRename()
    {
        if (_renaming is not { } entry) return;
        var name = RenameText.Trim();
        if (name.Length == 0)
        {
            RenameHint = "A likeness needs a name.";
            return;
        }
        if (_identities is null || !_identities.Rename(entry.Id, name))
        {
            RenameHint = "This likeness could not be renamed here.";
            return;
        }
        CancelRename();
        Reload();
    }

    [RelayCommand]
    private void CancelRename()
    {
        _renaming = null;
        IsRenaming = false;
        RenameHint = null;
    }

    [RelayCommand]
    private void Open(LibraryEntry? entry)
    {
        if (entry is not null) _router.Open(entry);
    }

    [RelayCommand]
    private void Retrain(LibraryEntry? entry)
    {
        if (entry is not null) _router.Retrain(entry);
    }

    [RelayCommand]
    private void Delete(LibraryEntry? entry)
    {
        if (entry is null || _retirement is null) return;
        var panel = _retirement.Create(entry);
        panel.Closed += (_, _) => CloseDialog();
        Dialog = panel;
    }

    /// <summary>Closes the dialog and reads the list again.</summary>
    public void CloseDialog()
    {
        Dialog = null;
        Reload();
    }
}
