/*
 * Lets a key press anywhere in the view run the Place zone's clipboard paste, when the bound view
 * model allows it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DradeDor.Sections.NewLikeness;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl, IDisposable
{
    /// <summary>Ctrl/Cmd+V pastes a copied image file into "Place".</summary>
    private void OnRootKeyDown(object? sender, KeyEventArgs e)
    {
        // Only checks that Control or Meta is held, so extra modifiers such as Shift still paste.
        if (e.Key != Key.V || (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0) return;
        if (DataContext is not NewLikenessViewModel vm) return;
        if (vm.PlaceZone.PasteFromClipboardCommand.CanExecute(null))
        {
            vm.PlaceZone.PasteFromClipboardCommand.Execute(null);
            // Left unhandled otherwise, so the key keeps routing to other handlers.
            e.Handled = true;
        }
    }
}
