/*
 * Lets the owner close a tip without moving the pointer: Escape closes the tooltip of the
 * control that has focus, or of the one under the pointer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DradeDor.Themes;

/// <summary>Escape closes an open tip.</summary>
public static class CloseTip
{
    private static int _installed;

    /// <summary>Installs the handler once for the whole app.</summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }
        InputElement.KeyDownEvent.AddClassHandler<Control>(OnKeyDown, RoutingStrategies.Tunnel);
    }

    private static void OnKeyDown(Control control, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || e.Handled)
        {
            return;
        }
        for (Control? at = e.Source as Control; at is not null; at = at.Parent as Control)
        {
            if (ToolTip.GetIsOpen(at))
            {
                ToolTip.SetIsOpen(at, false);
                e.Handled = true;
                return;
            }
        }
    }
}
