/*
 * Attached properties that make a control open a tooltip on keyboard focus and close it when focus
 * leaves. Setting either property runs Hook, which attaches focus handlers only while one of them
 * is active. On focus, OnGotFocus finds the tip owner through TipOwner and opens its tip for Tab
 * or directional navigation. When focus is lost, OnLostFocus posts a deferred check that closes
 * that owner's tip.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace DradeDor.Controls;

/// <summary>
/// Opens a <see cref="ToolTip"/> when an element receives keyboard focus — the keyboard
/// counterpart of the hover tip.
///
/// <see cref="RaisesOnFocusProperty"/> opens the element's own tip on keyboard focus.
/// <see cref="RaisesTipOfProperty"/> opens the tip of a named descendant instead.
/// </summary>
public static class KeyboardTip
{
    /// <summary>
    /// Defaults to false, so a control carries no focus handlers until this or RaisesTipOf is set.
    /// </summary>
    public static readonly AttachedProperty<bool> RaisesOnFocusProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("RaisesOnFocus", typeof(KeyboardTip));

    /// <summary>
    /// Names a descendant of the attached element whose tip opens when the element
    /// takes keyboard focus.
    /// </summary>
    public static readonly AttachedProperty<string?> RaisesTipOfProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("RaisesTipOf", typeof(KeyboardTip));

    /// <summary>
    /// C# runs this before the first use of KeyboardTip, so the handlers are registered as soon as
    /// either property field is touched; every value change on any Control then re-runs Hook.
    /// </summary>
    static KeyboardTip()
    {
        RaisesOnFocusProperty.Changed.AddClassHandler<Control>((control, _) => Hook(control));
        RaisesTipOfProperty.Changed.AddClassHandler<Control>((control, _) => Hook(control));
    }

    /// <summary>
    /// Each accessor in these pairs throws ArgumentNullException for a null control before reading
    /// or writing.
    /// </summary>
    public static bool GetRaisesOnFocus(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(RaisesOnFocusProperty);
    }

    public static void SetRaisesOnFocus(Control control, bool value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(RaisesOnFocusProperty, value);
    }

    public static string? GetRaisesTipOf(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(RaisesTipOfProperty);
    }

    public static void SetRaisesTipOf(Control control, string? value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(RaisesTipOfProperty, value);
    }

    // Hooks only while either property asks for it, and is safe to call repeatedly:
    // the Changed handler re-runs it whenever either property's value changes. Unhooking
    // first keeps that to exactly one pair of handlers, whatever the order of changes.
    private static void Hook(Control control)
    {
        control.GotFocus -= OnGotFocus;
        control.LostFocus -= OnLostFocus;
        // Either flag is enough: turning RaisesOnFocus off while RaisesTipOf still names a part
        // leaves the handlers attached.
        if (GetRaisesOnFocus(control) || GetRaisesTipOf(control) is not null)
        {
            control.GotFocus += OnGotFocus;
            control.LostFocus += OnLostFocus;
        }
    }

    // The control whose ToolTip should open: the element itself, or the descendant
    // named by RaisesTipOf — a name with no match returns null, which the
    // caller reads as keep-hidden.
    private static Control? TipOwner(Control control)
    {
        var part = GetRaisesTipOf(control);
        // The search covers visual descendants only, never the control itself, and takes the first
        // match by case-sensitive name; it runs again on each call, so it also finds a part
        // created after hooking.
        return part is null
            ? control
            : control.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(c => string.Equals(c.Name, part, StringComparison.Ordinal));
    }

    // The tip opens only for keyboard navigation (Tab or directional); focus that arrives
    // any other way is left to the hover tip.
    private static void OnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // Resolve the owner up front: a missing owner reads as keep-hidden.
        var owner = sender is Control control ? TipOwner(control) : null;
        // The null test short-circuits the rest, so a missing owner or an owner with no tip
        // content never opens; a pointer click reports another navigation method and is skipped.
        if (owner?.GetValue(ToolTip.TipProperty) is not null
            && ToolTip.GetServiceEnabled(owner)
            && owner.IsEffectivelyVisible
            && e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
        {
            ToolTip.SetIsOpen(owner, true);
        }
    }

    private static void OnLostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        // Deferred: close only if keyboard focus has really left the element by the time
        // the dispatcher runs this.
        Dispatcher.UIThread.Post(() =>
        {
            // If focus moves from the element into one of its own descendants,
            // IsKeyboardFocusWithin stays true and the tip stays open; the owner is looked up
            // again here.
            if (!control.IsKeyboardFocusWithin && TipOwner(control) is { } owner)
            {
                ToolTip.SetIsOpen(owner, false);
            }
        });
    }
}
