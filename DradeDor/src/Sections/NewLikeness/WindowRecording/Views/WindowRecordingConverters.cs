/*
 * Static converters turn boolean view states into a font weight, a theme brush or a fixed chevron
 * path. The brush converters share one lookup that reads the running application's resources under
 * its current theme variant on every call, so no brush is cached and results follow a light or
 * dark switch.
 */
namespace DradeDor.Sections.NewLikeness.WindowRecording.Views;

using Avalonia;
using Avalonia.Media;
using Avalonia.Data.Converters;

/// <summary>
/// Value converters that map the current, chevron and mark/choose state onto
/// font weights, theme brushes and geometry. Resources are resolved at conversion
/// time so light/dark switches without rebuilding the tree.
/// </summary>
public static class WindowRecordingConverters
{
    /// <summary>
    /// Returns the brush stored under the key, or null when there is no running application, the
    /// key is not found, or the resource is not a brush.
    /// </summary>
    private static IBrush? Token(string key)
    {
        var app = Application.Current;
        // With no application the call yields a nullable bool of null, and comparing with true
        // sends that case to null. ActualThemeVariant selects the light or dark entry.
        return app?.TryGetResource(key, app.ActualThemeVariant, out var value) == true
            ? value as IBrush
            : null;
    }

    /// <summary>Semi-bold weight for the current column, normal otherwise.</summary>
    public static IValueConverter CurrentWeight { get; } =
        new FuncValueConverter<bool, FontWeight>(
            current => (current ? FontWeight.SemiBold : FontWeight.Normal));

    /// <summary>Ink for the current column — heavier than the other columns.</summary>
    public static IValueConverter CurrentInk { get; } =
        new FuncValueConverter<bool, IBrush?>(current =>
            Token(current ? "Brush.Ink.High" : "Brush.Ink.Low"));

    /// <summary>Mark pad follows the protected state.</summary>
    public static IValueConverter MarkInk { get; } =
        new FuncValueConverter<bool, IBrush?>(isProtected =>
            Token(isProtected ? "Brush.Signal.Error" : "Brush.Ink.High"));

    /// <summary>Choose pad follows whether choosing is possible.</summary>
    public static IValueConverter ChooseInk { get; } =
        new FuncValueConverter<bool, IBrush?>(canChoose =>
            Token(canChoose ? "Brush.Ink.High" : "Brush.Ink.Disabled"));

    /// <summary>Chevron geometry: points up when open, down when collapsed.</summary>
    public static IValueConverter ChevronFor { get; } =
        new FuncValueConverter<bool, Geometry?>(open =>
            Geometry.Parse(open
                ? "M3,7.5 L6,4.5 L9,7.5"
                : "M3,4.5 L6,7.5 L9,4.5"));
}
