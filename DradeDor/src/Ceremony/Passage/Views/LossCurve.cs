/*
 * Draws a loss series on a vertical scale that starts at zero, splitting it into a faint
 * first-round stroke and an accent stroke for later rounds, with dashed vertical rules at round
 * boundaries and a caption over the first round. Setting LossHistory anchors the domain and feeds
 * the inherited Values before the base class handles the change. After that, any change to the
 * series, the boundaries or the bounds rebuilds the rules, then the stroke split, then the
 * caption, in that order. Only the first boundary separates the rounds. Static helpers give the
 * best loss from that point onward, as a number and as text.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DradeDor.Ceremony.Passage.Views;

// Loss sparkline with dashed rules at epoch boundaries. The first round is
// drawn as a low-ink noise segment, and the rest of the series in the
// accent stroke.
public sealed class LossCurve : Sparkline
{
    public const string AccentBrushKey = "Brush.Accent";
    public const string NoiseStrokeBrushKey = "Brush.Ink.Low";
    public const string FirstRoundNoiseLabel = "first round noise";
    public const string FirstRoundNoiseLabelBrushKey = "Brush.Ink.Faint";
    public const double GraphHeight = 180d;
    public const string BoundaryBrushKey = "Brush.Ink.Faint";
    public const double BandMarginY = 4d;
    public const string BestSoFarLabel = "best so far";
    public const string BestSoFarMetricsLabel = "Best so far";
    public const string BestSoFarLabelBrushKey = "Brush.Ink.Faint";
    public const string BestSoFarFigureBrushKey = "Brush.Accent";
    private const double BestSoFarSize = 12d;
    private const string BestSoFarLabelFontKey = "Font.Body";
    private const string BestSoFarFigureFontKey = "Font.Mono";
    private const double NoiseCaptionBreathFromScale = 16d;

    public static readonly StyledProperty<IReadOnlyList<double>?> LossHistoryProperty =
        AvaloniaProperty.Register<LossCurve, IReadOnlyList<double>?>(nameof(LossHistory));

    public IReadOnlyList<double>? LossHistory
    {
        get => GetValue(LossHistoryProperty);
        set => SetValue(LossHistoryProperty, value);
    }

    // Round boundaries within the same series, as sample indices.
    public static readonly StyledProperty<IReadOnlyList<int>?> EpochBoundariesProperty =
        AvaloniaProperty.Register<LossCurve, IReadOnlyList<int>?>(nameof(EpochBoundaries));

    public IReadOnlyList<int>? EpochBoundaries
    {
        get => GetValue(EpochBoundariesProperty);
        set => SetValue(EpochBoundariesProperty, value);
    }

    private readonly Polyline _accentLine;
    private readonly Polyline _noiseLine;
    private readonly IDisposable _noiseLineBrush;
    private readonly List<Line> _marks = new();
    private readonly List<IDisposable> _markBrushes = new();
    private readonly TextBlock _noiseLabel;

    public LossCurve()
    {
        Inverted = true;
        ShowChartChrome = true;
        // Single() throws unless the base class contributed exactly one Polyline; that line
        // becomes the accent stroke.
        _accentLine = Children.OfType<Polyline>().Single();
        _noiseLine = new Polyline
        {
            StrokeThickness = _accentLine.StrokeThickness,
            IsHitTestVisible = false
        };
        _noiseLineBrush = _noiseLine.Bind(
            Shape.StrokeProperty,
            this.GetResourceObservable(NoiseStrokeBrushKey));
        // Inserted just before the accent line, so the noise stroke paints beneath it where the
        // two meet at the round start.
        Children.Insert(Children.IndexOf(_accentLine), _noiseLine);

        _noiseLabel = new TextBlock
        {
            Text = FirstRoundNoiseLabel,
            FontSize = BestSoFarSize,
            IsHitTestVisible = false,
            IsVisible = false
        };
        _noiseLabel.Bind(TextBlock.ForegroundProperty,
            this.GetResourceObservable(BoundaryBrushKey));
        _noiseLabel.Bind(TextBlock.FontFamilyProperty,
            this.GetResourceObservable(BestSoFarLabelFontKey));
        Children.Add(_noiseLabel);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Domain and Values are set before base.OnPropertyChanged runs, so the base class handles
        // the change with the new range already in place.
        if (change.Property == LossHistoryProperty)
        {
            AnchorDomain(LossHistory);
            Values = LossHistory;
        }

        base.OnPropertyChanged(change);
        // The rebuilds run after the base call because they read the accent points and the sample
        // positions that the base class derives.
        if (change.Property == LossHistoryProperty
            || change.Property == EpochBoundariesProperty
            || change.Property == BoundsProperty)
        {
            RebuildMarks();
            RebuildStrokeSegments();
            RebuildNoiseLabel();
        }
    }

    // Index where the second round starts, or null when there is no usable
    // first boundary inside the series.
    internal static int? SecondEpochStartIndex(
        IReadOnlyList<double>? values,
        IReadOnlyList<int>? boundaries)
        => boundaries != null && boundaries.Count > 0
            && values != null && values.Count > 1 && boundaries[0] > 0
            && boundaries[0] < values.Count
            ? boundaries[0]
            : null;

    // Lowest loss from the second round onward.
    internal static double? BestSoFarValue(
        IReadOnlyList<double>? values,
        IReadOnlyList<int>? boundaries)
    {
        // Only the first boundary counts. For values [5, 3, 4, 2.5, 2.7] and boundaries [2],
        // samples 4, 2.5 and 2.7 are scanned and 2.5 is returned.
        var start = SecondEpochStartIndex(values, boundaries);
        if (!start.HasValue || values == null || start.Value >= values.Count)
            return null;

        var best = double.MaxValue;
        for (int i = start.Value; i < values.Count; i++)
            best = Math.Min(best, values[i]);
        return best;
    }

    // Null while no round after the first has been recorded.
    internal static string? BestSoFarFigure(
        IReadOnlyList<double>? values,
        IReadOnlyList<int>? boundaries)
    {
        var best = BestSoFarValue(values, boundaries);
        // Up to four decimals with invariant separators, so 0.123456 gives "0.1235" and 2.5 gives
        // "2.5".
        return best?.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private int? SecondEpochStartIndex()
        => SecondEpochStartIndex(LossHistory, EpochBoundaries);

    private void AnchorDomain(IReadOnlyList<double>? values)
    {
        if (values == null || values.Count == 0)
        {
            DomainMin = null;
            DomainMax = null;
            return;
        }

        // The scale is pinned from zero to the series maximum rather than to the data minimum.
        double max = double.MinValue;
        foreach (var v in values) max = Math.Max(max, v);
        DomainMin = 0d;
        DomainMax = max;
    }

    // Epoch rules, rebuilt whenever the series, the boundaries or the size change.
    private void RebuildMarks()
    {
        // Old rules are removed and their resource bindings disposed before new ones are made, so
        // repeated rebuilds don't pile up subscriptions.
        foreach (var m in _marks) Children.Remove(m);
        foreach (var brush in _markBrushes) brush.Dispose();
        _marks.Clear();
        _markBrushes.Clear();

        var boundaries = EpochBoundaries;
        // Six pixels are taken off the height, matching the 3px top inset that DataBandY uses as
        // chartTop.
        var height = Bounds.Height - 6;
        if (boundaries == null || boundaries.Count == 0 || height <= 0) return;
        if (DataBandY(height) is not { } band) return;

        foreach (var index in boundaries)
        {
            var x = SampleX(index);
            // A boundary that SampleX cannot place gets no rule.
            if (x == null) continue;

            // Half-pixel offset keeps the 1px rule on a single column.
            var px = Math.Floor(x.Value) + 0.5;

            var mark = new Line
            {
                StartPoint = new Point(px, band.Top),
                EndPoint = new Point(px, band.Bottom),
                StrokeThickness = 1,
                StrokeDashArray = [2, 3],
                IsHitTestVisible = false
            };
            _markBrushes.Add(mark.Bind(
                Shape.StrokeProperty,
                this.GetResourceObservable("Brush.Ink.Faint")));
            // Rules go in consecutively from child index 2, in boundary order, so they sit ahead
            // of the children added after them in drawing order.
            Children.Insert(2 + _marks.Count, mark);
            _marks.Add(mark);
        }
    }

    private AvaloniaList<Point> FullSeriesPoints()
    {
        var noise = _noiseLine.Points;
        var accent = _accentLine.Points;
        var values = LossHistory;
        // A point count equal to the sample count means the accent line holds the whole series.
        // Otherwise an earlier split is rejoined.
        if (values is not { Count: > 0 } || accent.Count == values.Count)
            return new AvaloniaList<Point>(accent);
        if (noise.Count == 0) return new AvaloniaList<Point>(accent);
        if (accent.Count == 0) return new AvaloniaList<Point>(noise);

        var full = new AvaloniaList<Point>(noise);
        // Both segments contain the split sample, so accent[0] is skipped. With 5 samples split at
        // 2, noise holds 0..2 and accent holds 2..4, which rejoin as 3 + 2 = 5 points.
        for (int i = 1; i < accent.Count; i++) full.Add(accent[i]);
        return full;
    }

    private void RebuildStrokeSegments()
    {
        var full = FullSeriesPoints();
        // With fewer than two points there is no stroke to split, so the noise line is emptied and
        // the accent line is left untouched.
        if (full.Count < 2)
        {
            _noiseLine.Points = new AvaloniaList<Point>();
            return;
        }

        var start = SecondEpochStartIndex();
        if (start is not { } k || k >= full.Count)
        {
            // Single round: the whole series is drawn as noise.
            _noiseLine.Points = new AvaloniaList<Point>(full);
            _accentLine.Points = new AvaloniaList<Point>();
            Children[0].InvalidateVisual();
            return;
        }

        var noise = new AvaloniaList<Point>();
        // Sample k goes into both lists, so the two strokes meet without a gap.
        for (int i = 0; i <= k; i++) noise.Add(full[i]);
        var accent = new AvaloniaList<Point>();
        for (int i = k; i < full.Count; i++) accent.Add(full[i]);
        _noiseLine.Points = noise;
        _accentLine.Points = accent;
        Children[0].InvalidateVisual();
    }

    private void RebuildNoiseLabel()
    {
        if (LossHistory is not { Count: >= 2 }) { _noiseLabel.IsVisible = false; return; }
        var height = Bounds.Height - 6;
        if (height <= 0) { _noiseLabel.IsVisible = false; return; }

        // The caption labels the section from the first sample up to the
        // start of the second round, or the whole series with one round.
        var k = SecondEpochStartIndex() ?? LossHistory.Count - 1;
        // A zero-width span, or an end that cannot be placed, hides the caption.
        if (k <= 0 || SampleX(0) is not { } x0 || SampleX(k) is not { } x1)
        {
            _noiseLabel.IsVisible = false;
            return;
        }

        _noiseLabel.IsVisible = true;
        AutomationProperties.SetName(_noiseLabel, FirstRoundNoiseLabel);
        // Measuring against infinite space gives the caption's natural width before it is placed.
        _noiseLabel.Measure(Size.Infinity);
        var width = _noiseLabel.DesiredSize.Width;
        // Keep the caption clear of the scale on the left and inside the
        // noise section on the right.
        var spanLeft = Math.Max(x0, PlotLeft + NoiseCaptionBreathFromScale);
        var spanRight = x1;
        // The caption is centred on the span, kept right of spanLeft and ending by x1. The Max
        // keeps the upper clamp bound no lower than the lower bound when the caption is wider than
        // the span. For example, spanLeft 56, x1 200 and width 100 give 78.
        Canvas.SetLeft(_noiseLabel, Math.Clamp(
            (spanLeft + spanRight) / 2 - width / 2,
            spanLeft, Math.Max(spanLeft, spanRight - width)));
        Canvas.SetTop(_noiseLabel, 3d);
    }

    private (double Top, double Bottom)? DataBandY(double height)
    {
        var values = LossHistory;
        if (values == null || values.Count == 0) return null;
        double min = double.MaxValue, max = double.MinValue;
        foreach (var v in values)
        {
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        // Min and Max below keep top above bottom whichever way ValueY maps values.
        if (ValueY(min) is not { } bottom || ValueY(max) is not { } top)
            return null;

        var chartTop = 3d;
        var chartBottom = 3d + height;

        // The band spans the data range padded by BandMarginY on each side and clamped into the
        // plot's vertical extent. For example, ValueY results of 150 and 20 give 16 to 154.
        return (Math.Clamp(Math.Min(bottom, top) - BandMarginY, chartTop, chartBottom),
                Math.Clamp(Math.Max(bottom, top) + BandMarginY, chartTop, chartBottom));
    }
}
