/*
 * Lays out machine tiles as equal-width columns that wrap into rows, choosing the column count
 * from the available width and the minimum tile width. Measure picks the count, stores it in
 * _columns, and sizes every child to its column's slot. Arrange then reuses that stored count and
 * recomputes the same slots for the final width. Both passes derive slots from one cell width, so
 * their column positions agree. Arrange therefore relies on a preceding measure for its column
 * count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Linq;
using System;

namespace DradeDor.Sections.Machine.Views;

/// <summary>
/// A responsive panel that fills the available width with equally-sized tile columns and wraps
/// into rows: the tile count (rather than a grid with fixed row spans) decides how many
/// rows exist, and spare width is distributed across the columns.
/// </summary>
public sealed class MachineTilePanel : Panel
{
    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<MachineTilePanel, double>(nameof(ColumnSpacing));

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<MachineTilePanel, double>(nameof(RowSpacing));

    /// <summary>
    /// Narrowest a tile may become before a column is dropped.
    /// </summary>
    public static readonly StyledProperty<double> MinimumTileWidthProperty =
        AvaloniaProperty.Register<MachineTilePanel, double>(nameof(MinimumTileWidth));

    /// <summary>
    /// Float error allowance when comparing a measured cell width against the minimum: a cell
    /// may land a few hundredths of a unit short of it, which must not drop a whole column that
    /// fits once the layout rounds.
    /// </summary>
    private const double Tolerance = 0.5;

    /// <summary>
    /// Starts at 1 so an arrange before any measure still lays out a single column; a measure only
    /// sets it when there are children, and it is then at least 1.
    /// </summary>
    private int _columns = 1;

    static MachineTilePanel()
    {
        // Changing any of these re-runs measure, which chooses the column count afresh.
        AffectsMeasure<MachineTilePanel>(ColumnSpacingProperty, RowSpacingProperty, MinimumTileWidthProperty);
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

    public double MinimumTileWidth
    {
        get => GetValue(MinimumTileWidthProperty);
        set => SetValue(MinimumTileWidthProperty, value);
    }

    /// <summary>
    /// The column count chosen by the most recent measure.
    /// </summary>
    public int Columns => _columns;

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children;
        if (children.Count == 0)
        {
            return new Size();
        }

        _columns = ChooseColumns(availableSize.Width);
        var slots = Slots(availableSize.Width, _columns);

        var height = 0d;
        var rowHeight = 0d;
        var widestColumn = 0d;

        for (var i = 0; i < children.Count; i++)
        {
            // Height is unbounded so each tile reports the height its content needs at its
            // column's width.
            children[i].Measure(new Size(slots[i % _columns].Width, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, children[i].DesiredSize.Height);
            widestColumn = Math.Max(widestColumn, children[i].DesiredSize.Width);

            // A row closes at every _columns-th child or at the last child, so a partly filled
            // last row still adds its height.
            if ((i + 1) % _columns == 0 || i == children.Count - 1)
            {
                height += rowHeight;
                rowHeight = 0;
            }
        }

        // This is a ceiling division: for example, 7 tiles in 3 columns gives 6 / 3 + 1 = 3 rows
        // and two row gaps.
        var rows = (children.Count - 1) / _columns + 1;
        height += RowSpacing * (rows - 1);

        // A panel filling an unbounded width still advertises a sensible width: one column per
        // widest child, so a nested container sizes itself even without a concrete width to give.
        var width = double.IsInfinity(availableSize.Width)
            ? widestColumn * _columns + ColumnSpacing * (_columns - 1)
            : availableSize.Width;

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children;
        if (children.Count == 0)
        {
            return finalSize;
        }

        // Arrange with the column count measured for this width: the tiles' content then wraps
        // exactly as measured, instead of re-deciding the count at the final width.
        var columns = Math.Max(1, _columns);
        var slots = Slots(finalSize.Width, columns);

        var y = 0d;
        // Each row is as tall as its tallest tile, and every tile in the row is stretched to that
        // height.
        for (var start = 0; start < children.Count; start += columns)
        {
            var rowHeight = 0d;
            for (var c = 0; c < columns && start + c < children.Count; c++)
            {
                rowHeight = Math.Max(rowHeight, children[start + c].DesiredSize.Height);
            }

            for (var c = 0; c < columns && start + c < children.Count; c++)
            {
                children[start + c].Arrange(new Rect(slots[c].X, y, slots[c].Width, rowHeight));
            }

            y += rowHeight + RowSpacing;
        }

        return finalSize;
    }

    /// <summary>
    /// The most columns whose cell is still at least <see cref="MinimumTileWidth"/> wide,
    /// but never more than there are tiles. An unbounded width (width-to-content) gets one
    /// column per tile.
    /// </summary>
    private int ChooseColumns(double availableWidth)
    {
        var children = Children;
        if (double.IsInfinity(availableWidth))
        {
            // With no width limit, all tiles share a single row.
            return children.Count;
        }

        var minimum = MinimumTileWidth;
        // Counts down from one column per tile, so the first count that fits is the largest. For
        // example, with width 100, spacing 4, minimum 30 and 5 tiles, cells are 16 for 5 columns
        // and 22 for 4. At 3 columns the cell is 30, which meets the minimum, so 3 is returned.
        for (var columns = children.Count; columns > 1; columns--)
        {
            if (CellWidth(availableWidth, columns) + Tolerance >= minimum)
            {
                return columns;
            }
        }

        // A single column is used even when its cell is narrower than the minimum.
        return 1;
    }

    /// <summary>
    /// Horizontal slots for each column, distributing the width the cells left over one pixel
    /// at a time to the leading columns, so the panel meets <paramref name="panelWidth"/>
    /// exactly and a row of tiles reads as equally sized.
    /// </summary>
    private (double X, double Width)[] Slots(double panelWidth, int columns)
    {
        // For example, width 100, spacing 4 and 3 columns give cell floor(92 / 3) = 30 and
        // remainder floor(100 - 8 - 90) = 2. The slots are then (0, 31), (35, 31) and (70, 30),
        // and the last one ends at 100.
        var cell = CellWidth(panelWidth, columns);
        var remainder = double.IsInfinity(cell)
            ? 0
            : (int)Math.Max(0, Math.Floor(panelWidth - ColumnSpacing * (columns - 1) - cell * columns));

        var slots = new (double X, double Width)[columns];

        for (var c = 0; c < columns; c++)
        {
            // Each earlier column that received an extra unit shifts later columns right by one.
            var x = c * (cell + ColumnSpacing) + Math.Min(c, remainder);
            // The last column absorbs the sub-pixel remainder so the row ends where the panel does.
            var width = c == columns - 1 && !double.IsInfinity(cell)
                ? Math.Max(0, panelWidth - x)
                : cell + (c < remainder ? 1 : 0);
            slots[c] = (x, width);
        }

        return slots;
    }

    private double CellWidth(double availableWidth, int columns)
    {
        if (double.IsInfinity(availableWidth))
        {
            return double.PositiveInfinity;
        }

        // Flooring keeps cells on whole units, and the clamp keeps the width at 0 when the spacing
        // alone exceeds the available width.
        return Math.Max(0, Math.Floor((availableWidth - ColumnSpacing * (columns - 1)) / columns));
    }
}
