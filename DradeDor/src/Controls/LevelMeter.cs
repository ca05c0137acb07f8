/*
 * Draws a row of equal-width segments whose lit count comes from Level through LitSegments, then
 * overlays dashed marks at fixed fractions of the width. Every styled property triggers a redraw.
 * Each segment is coloured by its position and the lit count, and a null brush skips that part of
 * the drawing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DradeDor.Controls;

/// <summary>
/// Segmented level meter: 30 segments light up as the meter rises, the top four use the
/// warning brush, and the mark ticks sit at the edges of the good range. Level is a
/// 0..1 value, mapped through a square root before it is drawn.
/// </summary>
public sealed class LevelMeter : Control
{
    public static readonly StyledProperty<double> LevelProperty =
        AvaloniaProperty.Register<LevelMeter, double>(nameof(Level), 0);

    public static readonly StyledProperty<bool> ShowsMarksProperty =
        AvaloniaProperty.Register<LevelMeter, bool>(nameof(ShowsMarks), true);

    // One brush per segment state, so each screen can supply its own colours.
    public static readonly StyledProperty<IBrush?> LitProperty =
        AvaloniaProperty.Register<LevelMeter, IBrush?>(nameof(Lit));

    public static readonly StyledProperty<IBrush?> WarnProperty =
        AvaloniaProperty.Register<LevelMeter, IBrush?>(nameof(Warn));

    public static readonly StyledProperty<IBrush?> UnlitProperty =
        AvaloniaProperty.Register<LevelMeter, IBrush?>(nameof(Unlit));

    public static readonly StyledProperty<IBrush?> MarkProperty =
        AvaloniaProperty.Register<LevelMeter, IBrush?>(nameof(Mark));

    /// <summary>
    /// The last WarnSegments of the 30, indices 26 to 29, use Warn when lit; the first of them
    /// lights once LitSegments returns 27, which takes a Level of about 0.78.
    /// </summary>
    public const int Segments = 30;
    public const int WarnSegments = 4;
    /// <summary>
    /// These are fractions of the drawn width, so they sit in the square-rooted display scale, not
    /// in raw Level units.
    /// </summary>
    public const double GoodLow = 0.46, GoodHigh = 0.84;

    static LevelMeter() =>
        AffectsRender<LevelMeter>(LevelProperty, ShowsMarksProperty, LitProperty, WarnProperty, UnlitProperty, MarkProperty);

    public double Level { get => GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public bool ShowsMarks { get => GetValue(ShowsMarksProperty); set => SetValue(ShowsMarksProperty, value); }
    public IBrush? Lit { get => GetValue(LitProperty); set => SetValue(LitProperty, value); }
    public IBrush? Warn { get => GetValue(WarnProperty); set => SetValue(WarnProperty, value); }
    public IBrush? Unlit { get => GetValue(UnlitProperty); set => SetValue(UnlitProperty, value); }
    public IBrush? Mark { get => GetValue(MarkProperty); set => SetValue(MarkProperty, value); }

    /// <summary>
    /// Clamping to 0..1 means any level out of range gives 0 or 30 segments; for example 0.25 gives
    /// a square root of 0.5, times 30, so 15 segments.
    /// </summary>
    public static int LitSegments(double level) => (int)System.Math.Round(System.Math.Sqrt(System.Math.Clamp(level, 0, 1)) * Segments, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Height is fixed at 20; with unbounded width the control asks for 300.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width, 20);

    public override void Render(DrawingContext context)
    {
        const double height = 20, gap = 3;
        // At a width of 300 each segment is (300 − 87) / 30 = 7.1 wide; the floor of 1 keeps
        // segments visible when the gaps alone exceed the width, and then the row runs past the
        // right edge.
        double width = Bounds.Width, segment = System.Math.Max(1, (width - gap * (Segments - 1)) / Segments);
        int lit = LitSegments(Level);
        for (int i = 0; i < Segments; i++)
        {
            var brush = i < lit ? (i >= Segments - WarnSegments ? Warn : Lit) : Unlit;
            if (brush is not null)
                context.FillRectangle(brush, new Rect(i * (segment + gap), 0, segment, height));
        }

        if (ShowsMarks && Mark is { } mark)
        {
            var pen = new Pen(mark, 1, new DashStyle([3, 3], 0));
            foreach (var fraction in new[] { GoodLow, GoodHigh })
            {
                double x = System.Math.Round(fraction * width) + 0.5;  // crisp hairline, on the pixel grid
                // Marks reach 4 units above and below the 20-high bar, outside the control's own
                // bounds.
                context.DrawLine(pen, new Point(x, -4), new Point(x, height + 4));
            }
        }
    }
}
