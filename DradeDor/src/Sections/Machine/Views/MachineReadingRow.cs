/*
 * Places the visible children side by side in one row or, below a width threshold, in two rows
 * whose columns share the width equally. Measure and arrange both call Shape to choose the row and
 * column counts, Cells to split the width into floored column widths, and RowsHeight to add up the
 * tallest card of each row plus row spacing. Shape stores its result in fields, so Columns and
 * IsOneRow reflect whichever pass ran last. Arrange compares that stored shape with the one it
 * recomputes from the final width, and remembers the width so a later unbounded measure picks the
 * same shape.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Sections.Machine.Views;

/// <summary>
/// Lays out a row of reading cards. While the panel is wide (one row from <see cref="OneRowFrom"/>
/// up) every shown child sits side by side in one row, the first optionally weighted by <see cref="FirstWeight"/>.
/// Narrower wraps them into two rows of equally shared columns.
/// </summary>
public sealed class MachineReadingRow : Panel
{
    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<MachineReadingRow, double>(nameof(ColumnSpacing));

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<MachineReadingRow, double>(nameof(RowSpacing));

    public static readonly StyledProperty<double> OneRowFromProperty =
        AvaloniaProperty.Register<MachineReadingRow, double>(nameof(OneRowFrom));

    public static readonly StyledProperty<double> FirstWeightProperty =
        AvaloniaProperty.Register<MachineReadingRow, double>(nameof(FirstWeight), 1.0);

    /// <summary>Tolerance for comparing measured widths; cells are floored so sums never exceed the bound.</summary>
    private const double Tolerance = 0.5; // zone: allow(number)

    /// <summary>
    /// Both fields are written by the layout passes; _arrangedWidth stays NaN until the first
    /// arrange, so an unbounded measure before then lays out as one row.
    /// </summary>
    private int _columns = 1;
    private double _arrangedWidth = double.NaN;

    static MachineReadingRow()
    {
        // Each of these alters the shape or the cell widths, so changing one triggers a new
        // measure.
        AffectsMeasure<MachineReadingRow>(ColumnSpacingProperty, RowSpacingProperty,
            OneRowFromProperty, FirstWeightProperty);
    }

    public double ColumnSpacing
    {
        get => GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    public double OneRowFrom
    {
        get => GetValue(OneRowFromProperty);
        set => SetValue(OneRowFromProperty, value);
    }

    /// <summary>Width weight of the first card in the single row (equal for the rest); below 1 all stay equal.</summary>
    public double FirstWeight
    {
        get => GetValue(FirstWeightProperty);
        set => SetValue(FirstWeightProperty, value);
    }

    /// <summary>Columns used by the last layout (1 while nothing is shown).</summary>
    public int Columns => _columns;

    /// <summary>True while every shown child sits in one row (last layout).</summary>
    public bool IsOneRow { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        var shown = Shown();
        // With no visible child the panel takes no space and reports the one-row, one-column
        // state.
        if (shown.Length == 0)
        {
            IsOneRow = true;
            _columns = 1;
            return default;
        }

        var width = availableSize.Width;
        var unbounded = double.IsInfinity(width);
        var cell = 0.0;
        // Without a width limit the panel asks for the widest child's natural width per card;
        // these measures only feed the returned width, since every child is measured again below.
        if (unbounded)
        {
            foreach (var child in shown)
            {
                child.Measure(Size.Infinity);
                cell = Math.Max(cell, child.DesiredSize.Width);
            }

            if (double.IsFinite(_arrangedWidth))
                width = _arrangedWidth; // keep the measured shape so arrangement can't shape-flip
        }

        Shape(width, shown.Length);

        var cells = Cells(width, shown.Length);
        for (var i = 0; i < shown.Length; i++)
            shown[i].Measure(new Size(cells[i % _columns], double.PositiveInfinity));

        // An unbounded width reports count widest cells plus the gaps, e.g. three cards with a
        // widest of 120 and spacing 8 give 376; a bounded width takes all it is offered.
        return new Size(unbounded ? cell * shown.Length + ColumnSpacing * (shown.Length - 1) : width,
            RowsHeight(shown));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var shown = Shown();
        if (shown.Length == 0)
            return finalSize;

        // The shape and height left by measure are saved before Shape overwrites them, so a change
        // between the passes can be detected.
        var measured = IsOneRow;
        var measuredColumns = _columns;
        var measuredHeight = RowsHeight(shown);

        _arrangedWidth = finalSize.Width;
        Shape(finalSize.Width, shown.Length);
        var cells = Cells(finalSize.Width, shown.Length);

        /* Cells are floored, so the row always fits the arranged width — re-measure only when the shape
           changed or a child wants more than its cell, so n wide cells don't multiply measures. */
        var shapeChanged = measured != IsOneRow || measuredColumns != _columns;
        for (var i = 0; i < shown.Length; i++)
        {
            var cell = cells[i % _columns];
            if (shapeChanged || shown[i].DesiredSize.Width > cell + Tolerance)
                shown[i].Measure(new Size(cell, double.PositiveInfinity));
        }

        // If re-measured cards changed the total height, the size reported to the parent is stale,
        // so a fresh measure is requested; this pass still arranges with the current heights.
        if (Math.Abs(RowsHeight(shown) - measuredHeight) > Tolerance)
            InvalidateMeasure();

        var y = 0.0;
        // Each row starts at index start and holds at most _columns cards; with an odd count in
        // two-row mode the last row is one short and keeps the same column widths.
        for (var start = 0; start < shown.Length; start += _columns)
        {
            var rowHeight = 0.0;
            for (var c = 0; c < _columns && start + c < shown.Length; c++)
                rowHeight = Math.Max(rowHeight, shown[start + c].DesiredSize.Height);

            var x = 0.0;
            for (var c = 0; c < _columns && start + c < shown.Length; c++)
            {
                shown[start + c].Arrange(new Rect(x, y, cells[c], rowHeight));
                x += cells[c] + ColumnSpacing;
            }

            y += rowHeight + RowSpacing;
        }

        return finalSize;
    }

    private Control[] Shown() =>
        Children.Where(child => child.IsVisible).ToArray();

    /// <summary>One row while the width reaches <see cref="OneRowFrom"/>, else two rows.</summary>
    private void Shape(double width, int count)
    {
        // Widths up to 0.5 below OneRowFrom still count as reaching it, and an infinite width is
        // always one row.
        IsOneRow = double.IsInfinity(width) || width + Tolerance >= OneRowFrom;
        // Two-row example: five cards give three columns, a row of three above a row of two.
        _columns = IsOneRow ? count : Math.Max(1 /* zone: allow(number) — never below one column */,
            (count + 1) / 2 /* zone: allow(number) — integer ceiling of half the cards */);
    }

    /// <summary>Rows stack tight: each is as tall as its tallest card, plus spacing only between rows.</summary>
    private double RowsHeight(Control[] shown)
    {
        var height = 0.0;
        var rowHeight = 0.0;
        int rows;
        for (var i = 0; i < shown.Length; i++)
        {
            var column = i % _columns;
            rowHeight = Math.Max(rowHeight, shown[i].DesiredSize.Height);
            // A row closes at its last column or at the final card, so a short last row is still
            // added.
            if (column == _columns - 1 || i == shown.Length - 1)
            {
                height += rowHeight;
                rowHeight = 0.0;
            }
        }

        // Five cards in three columns give 4 / 3 + 1 = 2 rows, so one RowSpacing is added.
        rows = (shown.Length - 1) / _columns + 1; // integer ceiling — deterministic, no float
        return height + RowSpacing * (rows - 1);
    }

    /// <summary>Column widths, floored so their sum stays under <paramref name="width"/>.</summary>
    private double[] Cells(double width, int count)
    {
        var cells = new double[_columns];
        // An infinite width (unbounded measure before any arrange) leaves every cell unbounded.
        if (double.IsInfinity(width))
        {
            Array.Fill(cells, double.PositiveInfinity);
            return cells;
        }

        // The first card weighs more in the single row; with a FirstWeight below 1 widths stay equal
        var lead = IsOneRow && count > 1 ? Math.Max(1.0, FirstWeight) : 1.0;
        // Example: width 1000, spacing 10 and four cards with FirstWeight 2 leave 970 over 5
        // shares, giving cells of 388, 194, 194 and 194. The Max keeps cells at zero when the
        // spacing alone exceeds the width.
        var cell = Math.Max(0.0, width - ColumnSpacing * (_columns - 1)) / (lead + _columns - 1);
        for (var i = 0; i < _columns; i++)
            cells[i] = Math.Floor(i == 0 ? cell * lead : cell);
        return cells;
    }
}
