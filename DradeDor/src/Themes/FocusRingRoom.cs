/*
 * Gives the focus ring room: when keyboard focus lands on a control inside a scroller, the
 * control is brought into view with the ring's margin around it, so the ring is never cut off at
 * the scroller's edge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace DradeDor.Themes;

/// <summary>Keeps the keyboard focus ring in view.</summary>
public static class FocusRingRoom
{
    /// <summary>The room kept around a focused control: the outer ring and its gap.</summary>
    internal const double Room = 4;

    private static int _installed;

    /// <summary>Installs the handler once for the whole app.</summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }
        InputElement.GotFocusEvent.AddClassHandler<Control>(OnGotFocus);
    }

    private static void OnGotFocus(Control control, FocusChangedEventArgs e)
    {
        if (e.NavigationMethod != NavigationMethod.Tab || !ReferenceEquals(e.Source, control))
        {
            return;
        }
        var bounds = new Rect(control.Bounds.Size).Inflate(Room);
        control.BringIntoView(bounds);
    }
}
