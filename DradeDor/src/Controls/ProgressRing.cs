/*
 * A small waiting ring: an arc drawn in the foreground colour. Nothing is measured, so the ring
 * says only that something is under way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace DradeDor.Controls;

public sealed class ProgressRing : Control
{
	/// <summary>
	/// Sharing TextElement's Foreground lets the ring inherit the colour of the text around it.
	/// </summary>
	public static readonly StyledProperty<IBrush?> ForegroundProperty =
		TextElement.ForegroundProperty.AddOwner<ProgressRing>();

	public static readonly StyledProperty<bool> IsActiveProperty =
		AvaloniaProperty.Register<ProgressRing, bool>(nameof(IsActive), true);

	static ProgressRing()
	{
		AffectsRender<ProgressRing>(ForegroundProperty, IsActiveProperty);
	}

	public ProgressRing()
	{
		Width = 16;
		Height = 16;
	}

	public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
	public bool IsActive { get => GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }

	public override void Render(DrawingContext context)
	{
		if (!IsActive)
		{
			return;
		}
		var size = Math.Min(Bounds.Width, Bounds.Height);
		// At 2 px or less nothing is drawn, since the radius would be zero or less.
		if (size <= 2)
		{
			return;
		}
		// Pulling the radius in by 1 keeps the 2 px pen inside the bounds. At 16 px the radius is
		// 7, so the stroke's outer edge lands at 8.
		var radius = size / 2 - 1;
		var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
		var arc = new StreamGeometry();
		using (var drawing = arc.Open())
		{
			drawing.BeginFigure(new Point(centre.X, centre.Y - radius), false);
			// The arc runs clockwise from the top through the right and bottom to the left, as the
			// large arc, which makes three quarters of a circle.
			drawing.ArcTo(new Point(centre.X - radius, centre.Y), new Size(radius, radius), 0, true, SweepDirection.Clockwise);
			drawing.EndFigure(false);
		}
		// The arc has no fill, and it falls back to gray when no foreground is set.
		context.DrawGeometry(null, new Pen(Foreground ?? Brushes.Gray, 2, lineCap: PenLineCap.Round), arc);
	}
}
