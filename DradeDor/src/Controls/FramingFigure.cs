/*
 * A small drawn figure for a framing example: a head, and as much of the body as the framing
 * takes in (shoulders, the waist, or the whole body), inside a frame line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace DradeDor.Controls;

public sealed class FramingFigure : Control
{
	public static readonly StyledProperty<PhotographFramingShape> ShapeProperty =
		AvaloniaProperty.Register<FramingFigure, PhotographFramingShape>(nameof(Shape));

	public static readonly StyledProperty<IBrush?> ForegroundProperty =
		TextElement.ForegroundProperty.AddOwner<FramingFigure>();

	static FramingFigure()
	{
		AffectsRender<FramingFigure>(ShapeProperty, ForegroundProperty);
	}

	public FramingFigure()
	{
		Width = 48;
		Height = 60;
	}

	public PhotographFramingShape Shape { get => GetValue(ShapeProperty); set => SetValue(ShapeProperty, value); }
	public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

	public override void Render(DrawingContext context)
	{
		var w = Bounds.Width;
		var h = Bounds.Height;
		var pen = new Pen(Foreground ?? Brushes.Gray, 1.5);
		context.DrawRectangle(null, pen, new Rect(0.75, 0.75, Math.Max(0, w - 1.5), Math.Max(0, h - 1.5)));
		// The head grows as the framing closes in; the body runs to the frame's foot.
		var head = Shape switch
		{
			PhotographFramingShape.HeadAndShoulders => 0.22,
			PhotographFramingShape.WaistUp => 0.13,
			_ => 0.07,
		};
		var r = head * h;
		var top = Shape == PhotographFramingShape.WholeBody ? h * 0.08 : h * 0.18;
		var centre = new Point(w / 2, top + r);
		context.DrawEllipse(null, pen, centre, r, r);
		var shoulders = Shape == PhotographFramingShape.WholeBody ? w * 0.18 : Shape == PhotographFramingShape.WaistUp ? w * 0.3 : w * 0.42;
		var neck = centre.Y + r;
		context.DrawLine(pen, new Point(w / 2 - shoulders, h - 1), new Point(w / 2 - shoulders * 0.6, neck + r * 0.4));
		context.DrawLine(pen, new Point(w / 2 + shoulders, h - 1), new Point(w / 2 + shoulders * 0.6, neck + r * 0.4));
	}
}
