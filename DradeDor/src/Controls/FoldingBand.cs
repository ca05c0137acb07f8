/*
 * Lays its children in one row while they fit, and folds them into a column when they do not.
 * In the row each child takes at least its RowFloor; the child marked TakesTheSlack gets the width
 * left over. RowSpacing parts the row's children, StackSpacing the folded column's.
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Controls;

public sealed class FoldingBand : Panel
{
	public static readonly StyledProperty<double> RowSpacingProperty =
		AvaloniaProperty.Register<FoldingBand, double>(nameof(RowSpacing), 8d);

	public static readonly StyledProperty<double> StackSpacingProperty =
		AvaloniaProperty.Register<FoldingBand, double>(nameof(StackSpacing), 4d);

	public static readonly AttachedProperty<bool> TakesTheSlackProperty =
		AvaloniaProperty.RegisterAttached<FoldingBand, Control, bool>("TakesTheSlack");

	public static readonly AttachedProperty<double> RowFloorProperty =
		AvaloniaProperty.RegisterAttached<FoldingBand, Control, double>("RowFloor");

	/// <summary>
	/// MeasureOverride sets this and ArrangeOverride reads it, so the arrangement always follows
	/// the fold decision of the last measure.
	/// </summary>
	private bool _folded;

	static FoldingBand()
	{
		AffectsMeasure<FoldingBand>(RowSpacingProperty, StackSpacingProperty);
		// Changing a child's attached TakesTheSlack or RowFloor remeasures this band, since both
		// enter the row-width sum.
		AffectsParentMeasure<FoldingBand>(TakesTheSlackProperty, RowFloorProperty);
	}

	public double RowSpacing { get => GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
	public double StackSpacing { get => GetValue(StackSpacingProperty); set => SetValue(StackSpacingProperty, value); }

	public static bool GetTakesTheSlack(Control control) => control.GetValue(TakesTheSlackProperty);
	public static void SetTakesTheSlack(Control control, bool value) => control.SetValue(TakesTheSlackProperty, value);
	public static double GetRowFloor(Control control) => control.GetValue(RowFloorProperty);
	public static void SetRowFloor(Control control, double value) => control.SetValue(RowFloorProperty, value);

	/// <summary>Whether the last layout folded the children into a column.</summary>
	public bool IsFolded => _folded;

	/// <summary>
	/// Hidden children add no width, no spacing and no slack in either layout.
	/// </summary>
	private IEnumerable<Control> Shown => Children.Where(child => child.IsVisible);

	protected override Size MeasureOverride(Size availableSize)
	{
		var shown = Shown.ToList();
		double rowWidth = 0, rowHeight = 0;
		foreach (var child in shown)
		{
			// Infinite width gives each child's natural single-line width, which decides whether
			// the row fits.
			child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
			rowWidth += Math.Max(child.DesiredSize.Width, GetRowFloor(child));
			rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
		}
		rowWidth += Math.Max(0, shown.Count - 1) * RowSpacing;
		// With widths 100, 60 under a floor of 80, and 50 at spacing 8, the row needs 100+80+50+16
		// = 246 and folds below that; an infinite available width never folds.
		_folded = rowWidth > availableSize.Width;
		if (!_folded)
		{
			return new Size(rowWidth, rowHeight);
		}
		double width = 0, height = 0;
		foreach (var child in shown)
		{
			// The folded pass remeasures each child at the band's width, so it can wrap, and the
			// heights stack.
			child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
			width = Math.Max(width, child.DesiredSize.Width);
			height += child.DesiredSize.Height;
		}
		height += Math.Max(0, shown.Count - 1) * StackSpacing;
		return new Size(width, height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var shown = Shown.ToList();
		if (_folded)
		{
			double y = 0;
			foreach (var child in shown)
			{
				// Every folded child is stretched to the full width and given its measured height.
				child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
				y += child.DesiredSize.Height + StackSpacing;
			}
			return finalSize;
		}
		// This repeats the measure's row sum, so the slack is only the width beyond what measure
		// needed.
		double used = shown.Sum(child => Math.Max(child.DesiredSize.Width, GetRowFloor(child)))
			+ Math.Max(0, shown.Count - 1) * RowSpacing;
		var slack = Math.Max(0, finalSize.Width - used);
		// Only the first visible child marked TakesTheSlack gets the slack; with none marked, the
		// leftover width stays empty at the right.
		var taker = shown.FirstOrDefault(GetTakesTheSlack);
		double x = 0;
		foreach (var child in shown)
		{
			// With finalSize 300 and 246 used, the slack is 54, so the 100-wide taker gets 154.
			var width = Math.Max(child.DesiredSize.Width, GetRowFloor(child)) + (ReferenceEquals(child, taker) ? slack : 0);
			child.Arrange(new Rect(x, 0, width, finalSize.Height));
			x += width + RowSpacing;
		}
		return finalSize;
	}
}
