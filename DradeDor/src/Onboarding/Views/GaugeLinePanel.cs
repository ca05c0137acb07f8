/*
 * Places a machine gauge's marker lines along the track: each child is centred on its line's
 * position (MachineGaugeLine.At, 0-1 of the width, read from the item's data context) and kept
 * inside the panel.
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Onboarding.Views;

/// <summary>Lays the gauge's marker lines out at their positions.</summary>
public sealed class GaugeLinePanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double height = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }

        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            double at = child.DataContext is MachineGaugeLine line ? Math.Clamp(line.At, 0d, 1d) : 0d;
            double width = child.DesiredSize.Width;
            double x = Math.Clamp(finalSize.Width * at - width / 2, 0, Math.Max(0, finalSize.Width - width));
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
        }

        return finalSize;
    }
}
