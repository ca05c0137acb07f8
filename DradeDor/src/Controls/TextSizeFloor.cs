/*
 * The window's outermost layer: it holds the window's content and knows the least height the
 * window may take, so a larger text size never pushes the content under that floor; below it the
 * content scrolls instead of being cut.
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Controls;

public sealed class TextSizeFloor : Decorator
{
	public static readonly StyledProperty<double> LeastWindowHeightProperty =
		AvaloniaProperty.Register<TextSizeFloor, double>(nameof(LeastWindowHeight));

	static TextSizeFloor()
	{
		AffectsMeasure<TextSizeFloor>(LeastWindowHeightProperty);
	}

	public double LeastWindowHeight { get => GetValue(LeastWindowHeightProperty); set => SetValue(LeastWindowHeightProperty, value); }

	protected override Size MeasureOverride(Size availableSize)
	{
		var floor = double.IsFinite(LeastWindowHeight) ? LeastWindowHeight : 0;
		var size = base.MeasureOverride(availableSize.WithHeight(Math.Max(availableSize.Height, floor)));
		return size.WithHeight(Math.Min(size.Height, availableSize.Height));
	}
}
