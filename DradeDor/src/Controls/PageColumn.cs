/*
 * The reading column a page's content stands in: centred, no wider than MaxColumnWidth, with the
 * page's side margins.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DradeDor.Controls;

public sealed class PageColumn : Decorator
{
	public static readonly StyledProperty<double> MaxColumnWidthProperty =
		AvaloniaProperty.Register<PageColumn, double>(nameof(MaxColumnWidth), 880d);

	static PageColumn()
	{
		AffectsMeasure<PageColumn>(MaxColumnWidthProperty);
	}

	public PageColumn()
	{
		// The padding is 24 on the left and right, with none at the top or bottom.
		Padding = new Thickness(24, 0);
	}

	public double MaxColumnWidth { get => GetValue(MaxColumnWidthProperty); set => SetValue(MaxColumnWidthProperty, value); }

	protected override Size MeasureOverride(Size availableSize)
	{
		// The cap includes the padding. With the default 880 and 24 on each side, the child is
		// measured at most 928 wide; in a 700-wide slot it gets 700.
		var width = Math.Min(availableSize.Width, MaxColumnWidth + Padding.Left + Padding.Right);
		return base.MeasureOverride(availableSize.WithWidth(width));
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var width = Math.Min(finalSize.Width, MaxColumnWidth + Padding.Left + Padding.Right);
		// The column is centred and the padding is taken off. In a 1200-wide slot: x = (1200 −
		// 928) / 2 = 136, and after Deflate the child gets 880 from x = 160. The full slot is
		// returned.
		Child?.Arrange(new Rect((finalSize.Width - width) / 2, 0, width, finalSize.Height).Deflate(Padding));
		return finalSize;
	}
}
