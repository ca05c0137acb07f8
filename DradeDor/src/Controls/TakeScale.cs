/*
 * Draws a take-length timeline where an x position is seconds divided by End, which is Longest
 * plus 2, times the width, so the scale always runs two seconds past the longest good length.
 * Layers are painted in order: track, good-window band and dashed edges, one bar per captured
 * level, the write head while recording, then labels under the track. Each layer is skipped when
 * its brush is null. Redraws follow any property change and, through Watch and OnBarsChanged, any
 * change inside a Bars collection that raises collection notifications.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DradeDor.Controls;

/// <summary>
/// The take-length scale: a recessed track from 0 to the useful maximum, the "good"
/// length marked, the captured levels as bars centred on it, one per tenth of a second,
/// and the write-head sweeping across while capturing.
/// </summary>
public sealed class TakeScale : Control
{
    /// <summary>
    /// Items are read in order as levels; only boxed doubles get a height, and any other item draws
    /// as a 2-high stub.
    /// </summary>
    public static readonly StyledProperty<System.Collections.IEnumerable?> BarsProperty =
        AvaloniaProperty.Register<TakeScale, System.Collections.IEnumerable?>(nameof(Bars));

    public static readonly StyledProperty<double> SecondsProperty =
        AvaloniaProperty.Register<TakeScale, double>(nameof(Seconds), 0);

    public static readonly StyledProperty<double> ShortestProperty =
        AvaloniaProperty.Register<TakeScale, double>(nameof(Shortest), 9);

    public static readonly StyledProperty<double> LongestProperty =
        AvaloniaProperty.Register<TakeScale, double>(nameof(Longest), 14);

    public static readonly StyledProperty<bool> IsRecordingProperty =
        AvaloniaProperty.Register<TakeScale, bool>(nameof(IsRecording));

    public static readonly StyledProperty<IBrush?> TrackProperty =
        AvaloniaProperty.Register<TakeScale, IBrush?>(nameof(Track));

    public static readonly StyledProperty<IBrush?> MarkFillProperty =
        AvaloniaProperty.Register<TakeScale, IBrush?>(nameof(MarkFill));

    public static readonly StyledProperty<IBrush?> FaintProperty =
        AvaloniaProperty.Register<TakeScale, IBrush?>(nameof(Faint));

    public static readonly StyledProperty<IBrush?> LiveProperty =
        AvaloniaProperty.Register<TakeScale, IBrush?>(nameof(Live));

    public static readonly StyledProperty<IBrush?> DoneProperty =
        AvaloniaProperty.Register<TakeScale, IBrush?>(nameof(Done));

    public static readonly StyledProperty<IBrush?> NowProperty =
        AvaloniaProperty.Register<TakeScale, IBrush?>(nameof(Now));

    /// <summary>
    /// Bars are centred on this height, and the control measures 20 more below it for the labels.
    /// </summary>
    public const double TrackHeight = 48;

    static TakeScale()
    {
        AffectsRender<TakeScale>(BarsProperty, SecondsProperty, ShortestProperty, LongestProperty,
            IsRecordingProperty, TrackProperty, MarkFillProperty, FaintProperty, LiveProperty, DoneProperty, NowProperty);
        // AffectsRender only sees the Bars reference change; this handler moves the collection
        // subscription to the new value so edits made inside it also repaint.
        BarsProperty.Changed.AddClassHandler<TakeScale>((scale, _) => scale.Watch());
    }

    public System.Collections.IEnumerable? Bars { get => GetValue(BarsProperty); set => SetValue(BarsProperty, value); }
    public double Seconds { get => GetValue(SecondsProperty); set => SetValue(SecondsProperty, value); }
    public double Shortest { get => GetValue(ShortestProperty); set => SetValue(ShortestProperty, value); }
    public double Longest { get => GetValue(LongestProperty); set => SetValue(LongestProperty, value); }
    public bool IsRecording { get => GetValue(IsRecordingProperty); set => SetValue(IsRecordingProperty, value); }
    public IBrush? Track { get => GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
    public IBrush? MarkFill { get => GetValue(MarkFillProperty); set => SetValue(MarkFillProperty, value); }
    public IBrush? Faint { get => GetValue(FaintProperty); set => SetValue(FaintProperty, value); }
    public IBrush? Live { get => GetValue(LiveProperty); set => SetValue(LiveProperty, value); }
    public IBrush? Done { get => GetValue(DoneProperty); set => SetValue(DoneProperty, value); }
    public IBrush? Now { get => GetValue(NowProperty); set => SetValue(NowProperty, value); }

    /// <summary>
    /// With the default Longest of 14, End is 16 seconds.
    /// </summary>
    public double End => Longest + 2;
    internal FontFamily LabelFamily => VoiceFonts.Mono(this);

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width, TrackHeight + 20);

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, end = End;
        if (Track is { } track)
            context.DrawRectangle(track, null, new RoundedRect(new Rect(0, 0, width, TrackHeight), 4));

        // The good window: tinted band between the two dashed lines.
        double low = System.Math.Round(Shortest / end * width), high = System.Math.Round(Longest / end * width);
        // With the defaults at a width of 400, low is round(9 / 16 × 400) = 225 and high is 350;
        // rounding puts the band edges on whole pixels.
        if (MarkFill is { } fill) context.FillRectangle(fill, new Rect(low, 0, high - low, TrackHeight));
        if (Faint is { } faint)
        {
            var pen = new Pen(faint, 1, new DashStyle([3, 3], 0));
            // The 0.5 offsets put each hairline on a pixel centre just inside the band: low shifts
            // right and high shifts left.
            context.DrawLine(pen, new Point(low + 0.5, 0), new Point(low + 0.5, TrackHeight));
            context.DrawLine(pen, new Point(high - 0.5, 0), new Point(high - 0.5, TrackHeight));
        }

        // This applies the same square-root mapping with a 0..1 clamp as LevelMeter.LitSegments,
        // so bar height follows the meter's response.
        double scale(double takeSeconds) => System.Math.Sqrt(System.Math.Clamp(takeSeconds, 0, 1));
        // Live colours bars during recording and Done afterwards; if the brush for the current
        // state is null, no bars are drawn.
        if ((IsRecording ? Live : Done) is { } brush && Bars is { } bars)
        {
            int index = 0;
            foreach (var bar in bars)
            {
                double scaled = bar is double d ? scale(d) : 0;
                // The bar index counts tenths of a second: index 90 is 9 seconds, which at the
                // default settings lands on the low edge of the band.
                double x = index / 10.0 / end * width;
                // A level of 0.25 gives 0.5 × 36 = 18 high, drawn from y = 15 to 33; the minimum
                // of 2 keeps silent samples visible, and the 36 cap leaves 6 units free above and
                // below in the 48-high track.
                double height = System.Math.Max(2, scaled * 36);
                context.DrawRectangle(brush, null, new RoundedRect(new Rect(x, (TrackHeight - height) / 2, 3, height), 1.5));
                index++;
            }
        }

        if (IsRecording && Now is { } now)
        {
            // Past End the head would leave the control, so x stops at width − 1 and the 2-wide
            // head, drawn from x − 1, ends at the right edge.
            double x = System.Math.Min(width - 1, Seconds / end * width);
            context.FillRectangle(now, new Rect(x - 1, 0, 2, TrackHeight));
        }

        // Labels reuse the Faint brush, so a null Faint hides both the dashed edges and the text.
        if (Faint is { } labels)
        {
            var typeface = new Typeface(LabelFamily);
            void Draw(string text, double x, bool centred)
            {
                var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, labels);
                double left = centred ? x - formatted.Width / 2 : x;
                // Clamping keeps each label inside the width, so a centred label near either end
                // slides inward instead of being cut off; the y offset puts the text in the 20
                // units MeasureOverride adds below the track.
                context.DrawText(formatted, new Point(System.Math.Clamp(left, 0, System.Math.Max(0, width - formatted.Width)), TrackHeight + 4));
            }
            Draw("0", 0, false);
            Draw(DradeDor.Sections.Library.Voice.VoiceViewModel.ScaleLabel(Shortest), low, true);
            Draw(DradeDor.Sections.Library.Voice.VoiceViewModel.ScaleLabel(Longest), high, true);
        }
    }

    private void Watch()
    {
        // Detaching from the previous collection first stops a replaced collection from still
        // forcing repaints; a collection without notifications leaves _watched null and repaints
        // only when Bars itself is replaced.
        if (_watched is not null) _watched.CollectionChanged -= OnBarsChanged;
        _watched = Bars as INotifyCollectionChanged;
        if (_watched is not null) _watched.CollectionChanged += OnBarsChanged;
    }

    private void OnBarsChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    private INotifyCollectionChanged? _watched;
}
