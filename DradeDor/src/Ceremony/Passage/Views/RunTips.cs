/*
 * Lets a keyboard user read the run's help tips: when focus reaches a control by Tab or the
 * arrow keys and the control carries a tooltip, the tooltip opens, and it closes when focus
 * leaves. Pointer focus leaves tooltips to the pointer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DradeDor.Ceremony.Passage.Views;

public static class RunTips
{
    public static void RaiseOnKeyboardFocus(Control root)
    {
        ArgumentNullException.ThrowIfNull(root);
        root.AddHandler(InputElement.GotFocusEvent, OnGotFocus, RoutingStrategies.Bubble);
        root.AddHandler(InputElement.LostFocusEvent, OnLostFocus, RoutingStrategies.Bubble);
    }

    private static void OnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (e.Source is Control control
            && e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional
            && ToolTip.GetTip(control) is not null)
        {
            ToolTip.SetIsOpen(control, true);
        }
    }

    private static void OnLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (e.Source is Control control && ToolTip.GetIsOpen(control))
        {
            ToolTip.SetIsOpen(control, false);
        }
    }
}
