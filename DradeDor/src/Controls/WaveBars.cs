/*
 * Draws a recording's samples as evenly spaced rounded bars, one brush for the share already
 * played and another for the rest. Render reads Bars afresh on every paint, and edits inside the
 * collection do not by themselves repaint. VoiceFonts resolves the monospace font RecordingStrip
 * uses for its numbers, searching the control's resources first, then the application's.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DradeDor.Controls;

/// <summary>
/// A recording's own samples: the played fraction filled, the rest rested.
/// The waveform is the recording's, not decoration.
/// </summary>
public sealed class WaveBars : Control
{
    public static readonly StyledProperty<IEnumerable?> BarsProperty =
        AvaloniaProperty.Register<WaveBars, IEnumerable?>(nameof(Bars));

    public static readonly StyledProperty<double> PlayedProperty =
        AvaloniaProperty.Register<WaveBars, double>(nameof(Played));

    public static readonly StyledProperty<IBrush?> PlayedBrushProperty =
        AvaloniaProperty.Register<WaveBars, IBrush?>(nameof(PlayedBrush));

    public static readonly StyledProperty<IBrush?> RestBrushProperty =
        AvaloniaProperty.Register<WaveBars, IBrush?>(nameof(RestBrush));

    static WaveBars()
    {
        AffectsRender<WaveBars>(BarsProperty, PlayedProperty,
            PlayedBrushProperty, RestBrushProperty);
    }

    public IEnumerable? Bars
    {
        get => GetValue(BarsProperty);
        set => SetValue(BarsProperty, value);
    }

    public double Played
    {
        get => GetValue(PlayedProperty);
        set => SetValue(PlayedProperty, value);
    }

    public IBrush? PlayedBrush
    {
        get => GetValue(PlayedBrushProperty);
        set => SetValue(PlayedBrushProperty, value);
    }

    public IBrush? RestBrush
    {
        get => GetValue(RestBrushProperty);
        set => SetValue(RestBrushProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 300
            : availableSize.Width, 24);

    public override void Render(DrawingContext context)
    {
        // Only double items are used; anything else is dropped, and a null or empty set draws
        // nothing.
        var samples = Bars?.OfType<double>().ToList() ?? [];
        if (samples.Count == 0)
            return;
        var step = Bounds.Width / samples.Count;
        for (var i = 0; i < samples.Count; i++)
        {
            // A bar counts as played when its centre is at or before Played: with 10 bars and
            // Played 0.3, bars 0 to 2 (centres 0.05, 0.15, 0.25) are played and bar 3 (0.35) is
            // not. A bar whose brush is unset is skipped.
            var brush = (i + .5) / samples.Count <= Played
                ? PlayedBrush : RestBrush;
            if (brush is null)
                continue;
            // Samples are clamped to 0..1 and square-rooted, so quiet passages stay visible: 0.25
            // gives 12 px, drawn from y 6 to centre it in the 24 px height. Bars are one pixel
            // narrower than their slot, at most 3 px and at least 1 px.
            var height = Math.Max(2,
                Math.Sqrt(Math.Clamp(samples[i], 0, 1)) * 24);
            context.DrawRectangle(brush, null,
                new RoundedRect(new Rect(i * step,
                    (24 - height) / 2,
                    Math.Max(1, Math.Min(3, step - 1)), height), 1.5));
        }
    }
}

internal static class VoiceFonts
{
    internal const string MonoKey = "Font.Mono";

    internal static FontFamily Mono(Control control)
    {
        // A resource under the key that is not a FontFamily is ignored, and FontFamily.Default is
        // the last fallback.
        if (control.TryFindResource(MonoKey, out var value)
            && value is FontFamily family)
            return family;
        return Application.Current is { } app
            && app.TryFindResource(MonoKey, out var shared)
            && shared is FontFamily appFamily
            ? appFamily : FontFamily.Default;
    }
}
