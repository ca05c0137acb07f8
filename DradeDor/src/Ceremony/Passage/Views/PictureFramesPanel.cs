/*
 * Sizes a single row of equal cells from the number of children and the available width. Measure
 * and arrange use the same Cell choice, so each child is measured and placed at one size, left to
 * right from x 0.
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Ceremony.Passage.Views;

/// <summary>
/// One row of cells, every cell the same size and as big as the room allows.
/// The fixed sizes are tried first; only when none fits are the cells shrunk
/// to share the room.
/// </summary>
public sealed class PictureFramesPanel : Avalonia.Controls.Panel
{
    private static readonly (double Width, double Height, double Gap)[] Sizes =
        [(64, 80, 12), (28, 35, 6), (24, 30, 4)];

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        var (width, height, _) = Cell(availableSize.Width);
        foreach (var child in Children)
        {
            child.Measure(new Avalonia.Size(width, height));
        }
        int count = Children.Count;
        var (cellWidth, cellHeight, gap) = Cell(availableSize.Width);
        return count == 0 ? default : new Avalonia.Size(count * cellWidth + (count - 1) * gap, cellHeight);
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        var (width, height, gap) = Cell(finalSize.Width);
        double x = 0;
        foreach (var child in Children)
        {
            child.Arrange(new Avalonia.Rect(x, 0, width, height));
            x += width + gap;
        }
        return finalSize;
    }

    /// <summary>The biggest cell that still fits the room, at the same height
    /// for every subject, so the faces sit in a straight line.</summary>
    private (double Width, double Height, double Gap) Cell(double available)
    {
        int count = System.Math.Max(1, Children.Count);
        // An unbounded width becomes double.MaxValue, so the first and largest size always fits.
        // The count is at least 1, so an empty panel still picks a size.
        double room = double.IsFinite(available) ? available : double.MaxValue;
        foreach (var size in Sizes)
        {
            // With 5 children the first size needs 5 * 64 + 4 * 12 = 368. In 300 of room the
            // second size needs only 164, so it is taken.
            if (count * size.Width + (count - 1) * size.Gap <= room)
            {
                return size;
            }
        }
        double gap = Sizes[^1].Gap;
        // When no fixed size fits, for example 5 children in 100 of room, each cell is (100 - 16)
        // / 5 = 16.8 wide and 21 high. A cell is never narrower than 4 and keeps the 4:5 shape.
        double width = System.Math.Max(4, (room - (count - 1) * gap) / count);
        return (width, width * 1.25, gap);
    }
}
