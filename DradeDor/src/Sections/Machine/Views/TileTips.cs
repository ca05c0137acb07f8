/*
 * Machine tiles carry their explanation as a tooltip. A pointer shows it by hovering; a keyboard
 * user gets the same tip when the tile takes focus from the keyboard, and it closes on leaving.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace DradeDor.Sections.Machine.Views;

/// <summary>Opens a tile's tooltip when the keyboard brings focus to it.</summary>
public static class TileTips
{
    /// <summary>Wires <paramref name="tile"/> so keyboard focus opens its tooltip and losing focus closes it.</summary>
    public static void RaiseOnKeyboardFocus(Control tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        tile.GotFocus += (_, e) =>
        {
            if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional && e.Source is Control focused)
                ToolTip.SetIsOpen(focused, true);
        };
        tile.LostFocus += (_, e) =>
        {
            if (e.Source is Control left) ToolTip.SetIsOpen(left, false);
        };
    }
}
