/*
 * The glyph a "glyph" button shows beside or instead of its text; the theme's Button.glyph
 * template draws it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DradeDor.Themes;

/// <summary>The icon of a glyph button.</summary>
public sealed class ButtonGlyph : AvaloniaObject
{
    public static readonly AttachedProperty<Geometry?> IconProperty =
        AvaloniaProperty.RegisterAttached<ButtonGlyph, Button, Geometry?>("Icon");

    private ButtonGlyph()
    {
    }

    public static Geometry? GetIcon(Button button) => button.GetValue(IconProperty);

    public static void SetIcon(Button button, Geometry? value) => button.SetValue(IconProperty, value);
}
