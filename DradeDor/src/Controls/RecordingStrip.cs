/*
 * Draws a recording's timeline from a bound sequence of StripMark items, each placed by its Start
 * and Width as shares of the control's width, and turns a press into a command call for the part
 * under the pointer. Render walks the marks in order and chooses a drawing by kind, with
 * DrawNumber labelling blocks. OnPointerPressed maps the pointer x back to a share and tests it
 * against the same Start and Width. Watch keeps the strip subscribed to the bound collection, so
 * edits inside it also repaint.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Controls;

/// <summary>
/// A recording's timeline: blocks as proportional marks, unticked blocks
/// dashed, each mark at its own x, and a press on a mark runs the press
/// command with its part. Rows hold concurrent marks.
/// </summary>
public sealed class RecordingStrip : Control
{
    public static readonly StyledProperty<IEnumerable?> MarksProperty =
        AvaloniaProperty.Register<RecordingStrip, IEnumerable?>(
            nameof(Marks));

    public static readonly StyledProperty<int> RowsProperty =
        AvaloniaProperty.Register<RecordingStrip, int>(nameof(Rows), 1);

    public static readonly StyledProperty<ICommand?> PressCommandProperty =
        AvaloniaProperty.Register<RecordingStrip, ICommand?>(
            nameof(PressCommand));

    public static readonly StyledProperty<IBrush?> TrackProperty =
        AvaloniaProperty.Register<RecordingStrip, IBrush?>(nameof(Track));

    public static readonly StyledProperty<IBrush?> BlockFillProperty =
        AvaloniaProperty.Register<RecordingStrip, IBrush?>(nameof(BlockFill));

    public static readonly StyledProperty<IBrush?> EdgeProperty =
        AvaloniaProperty.Register<RecordingStrip, IBrush?>(nameof(Edge));

    public static readonly StyledProperty<IBrush?> OtherProperty =
        AvaloniaProperty.Register<RecordingStrip, IBrush?>(nameof(Other));

    public static readonly StyledProperty<IBrush?> InkProperty =
        AvaloniaProperty.Register<RecordingStrip, IBrush?>(nameof(Ink));

    static RecordingStrip()
    {
        // A change to any of these only repaints; the size never depends on them, since
        // MeasureOverride reads only the offered width.
        AffectsRender<RecordingStrip>(MarksProperty, RowsProperty,
            TrackProperty, BlockFillProperty, EdgeProperty, OtherProperty,
            InkProperty);
        // Replacing Marks moves the change subscription to the new collection; without this, items
        // added to a bound observable collection would not show.
        MarksProperty.Changed.AddClassHandler<RecordingStrip>(
            static (strip, _) => strip.Watch());
    }

    public const double StripHeight = 36;

    public IEnumerable? Marks
    {
        get => GetValue(MarksProperty);
        set => SetValue(MarksProperty, value);
    }

    public int Rows
    {
        get => GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public ICommand? PressCommand
    {
        get => GetValue(PressCommandProperty);
        set => SetValue(PressCommandProperty, value);
    }

    public IBrush? Track
    {
        get => GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    public IBrush? BlockFill
    {
        get => GetValue(BlockFillProperty);
        set => SetValue(BlockFillProperty, value);
    }

    public IBrush? Edge
    {
        get => GetValue(EdgeProperty);
        set => SetValue(EdgeProperty, value);
    }

    public IBrush? Other
    {
        get => GetValue(OtherProperty);
        set => SetValue(OtherProperty, value);
    }

    public IBrush? Ink
    {
        get => GetValue(InkProperty);
        set => SetValue(InkProperty, value);
    }

    /// <summary>
    /// The collection currently subscribed to, kept so Watch can detach from it before attaching to
    /// a replacement.
    /// </summary>
    private INotifyCollectionChanged? _watched;

    internal FontFamily LabelFamily => VoiceFonts.Mono(this);

    /// <summary>
    /// Fills the offered width, or 400 when the width is unbounded, and always takes StripHeight.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 400
            : availableSize.Width, StripHeight);

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        if (Track is { } track)
            context.DrawRectangle(track, null,
                new RoundedRect(new Rect(0, 0, width, StripHeight), 4));

        if (Marks is null)
            return;

        // Rows below 1 count as one row. Rows split a 28 px band below a 4 px inset: with Rows 2
        // each row is 14 px, and a mark in row 1 starts at y 4 + 14 + 2 = 20 and is 10 px tall.
        var rows = Math.Max(1, Rows);
        var rowHeight = 28.0 / rows;
        var typeface = new Typeface(LabelFamily, weight: FontWeight.Normal,
            stretch: FontStretch.Normal);

        // Items that are not StripMark are skipped, and later marks paint over earlier ones.
        foreach (var mark in Marks.OfType<StripMark>())
        {
            // On a 400 px strip, Start 0.25 and Width 0.05 give x 100 and w 20; widths under 1 px
            // are widened to 1.
            var x = mark.Start * width;
            var w = Math.Max(1, mark.Width * width);

            switch (mark.Kind)
            {
                case StripMarkKind.Mark:
                    if (Ink is { } ink)
                        context.FillRectangle(ink,
                            new Rect(x, 4 + mark.Row * rowHeight + 2,
                                Math.Max(2, w), Math.Max(2, rowHeight - 4)));
                    break;

                case StripMarkKind.Other:
                    if (Other is { } other)
                        context.FillRectangle(other,
                            new Rect(x, 12, Math.Max(1, w), 12));
                    break;

                case StripMarkKind.Block:
                    // The half-pixel offset and one-pixel narrowing keep the 1 px outline inside
                    // the mark's span; the outline is drawn only when Edge is set.
                    context.DrawRectangle(BlockFill,
                        Edge is { } edge ? new Pen(edge, 1) : null,
                        new RoundedRect(new Rect(x + .5, 4.5, w - 1, 27), 2));
                    DrawNumber(context, typeface, mark, x, w);
                    break;

                case StripMarkKind.Unticked:
                    // Unticked blocks get only a dashed outline, 3 on and 2 off, in the Other
                    // brush; with Other unset neither the outline nor the number appears.
                    if (Other is { } dashed)
                    {
                        context.DrawRectangle(null,
                            new Pen(dashed, 1,
                                new DashStyle(new double[] { 3, 2 }, 0)),
                            new RoundedRect(new Rect(x + .5, 4.5, w - 1, 27),
                                2));
                        DrawNumber(context, typeface, mark, x, w);
                    }
                    break;
            }
        }
    }

    // The block's numeral, centred. Skipped when the block is too narrow to
    // bear it.
    private void DrawNumber(DrawingContext context, Typeface typeface,
        StripMark mark, double x, double w)
    {
        // The text keeps 2 px each side: in a 20 px block a numeral wider than 16 px is dropped.
        // Zero and negative numbers are never shown.
        if (Ink is not { } ink || mark.Number <= 0)
            return;
        var text = new FormattedText(mark.Number.ToString(),
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, 12, ink);
        if (text.Width + 4 > w)
            return;
        context.DrawText(text, new Point(x + (w - text.Width) / 2,
            (StripHeight - text.Height) / 2));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var x = e.GetPosition(this).X;
        // The width floor of 1 avoids dividing by zero. At x 100 on a 400 px strip the share is
        // 0.25, which matches a mark with Start 0.2 and Width 0.1; both ends count as inside, so
        // at a shared edge the earlier mark wins.
        var share = x / Math.Max(1, Bounds.Width);

        // The first mark with a part under the pointer; a click that lands
        // on nothing is ignored.
        if (Marks?.OfType<StripMark>()
                .FirstOrDefault(m =>
                    m.Part is not null &&
                    share >= m.Start && share <= m.Start + m.Width)
            is { Part: { } part } &&
            PressCommand is { } command && command.CanExecute(part))
        {
            command.Execute(part);
            // The press is marked handled only when a command actually ran.
            e.Handled = true;
        }
    }

    private void Watch()
    {
        // A bound collection that raises no change notifications is not watched; only replacing it
        // repaints.
        if (_watched is not null)
            _watched.CollectionChanged -= OnMarksChanged;
        _watched = Marks as INotifyCollectionChanged;
        if (_watched is not null)
            _watched.CollectionChanged += OnMarksChanged;
    }

    /// <summary>
    /// Every kind of change, whatever it touched, leads to a full repaint.
    /// </summary>
    private void OnMarksChanged(object? sender,
        NotifyCollectionChangedEventArgs e) => InvalidateVisual();
}
