/*
 * Provides two static focus helpers: one tests whether an element can take keyboard focus, the
 * other closes a control's tooltip once neither control holds keyboard focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DradeDor.Controls;

public partial class ImageViewerOverlay
    : UserControl, IDisposable
{
    private static bool IsFocusCandidate (InputElement element)
        => element.Focusable && element.IsEffectivelyVisible && element.IsEffectivelyEnabled;

    private static void CloseToolTipUnlessFocused (Control focused, Control carrier)
    {
        // If either control still has keyboard focus on itself or a descendant, the tooltip is
        // left as it is.
        if (focused.IsKeyboardFocusWithin is false && carrier.IsKeyboardFocusWithin is false)
            ToolTip.SetIsOpen(carrier, false);
    }
}
