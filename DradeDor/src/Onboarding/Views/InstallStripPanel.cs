/*
 * Lays the install strip's parts side by side, each as wide as its share of the whole install
 * (InstallPart.Share, read from the item's data context); parts with no share split what is left.
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Onboarding.Views;

/// <summary>The install strip: one bar per part, widths by share.</summary>
public sealed class InstallStripPanel : Panel
{
    private const double Gap = 4;

    protected override Size MeasureOverride(Size availableSize)
    {
        double height = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }

        double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int count = Children.Count;
        if (count == 0)
        {
            return finalSize;
        }

        double room = Math.Max(0, finalSize.Width - Gap * (count - 1));
        double shared = 0;
        int unshared = 0;
        foreach (var child in Children)
        {
            double share = ShareOf(child);
            if (share > 0) shared += share; else unshared++;
        }

        double left = Math.Max(0, 1 - shared);
        double x = 0;
        foreach (var child in Children)
        {
            double share = ShareOf(child);
            double fraction = share > 0
                ? share / Math.Max(1, shared + (unshared > 0 ? left : 0))
                : (unshared > 0 ? left / Math.Max(1, shared + left) / unshared : 0);
            double width = room * fraction;
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width + Gap;
        }

        return finalSize;
    }

    private static double ShareOf(Control child) =>
        child.DataContext is InstallPart part && part.Share > 0 ? part.Share : 0;
}
