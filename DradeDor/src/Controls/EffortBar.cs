/*
 * The small bar that marks work under way. While Breathing (the default) and motion is not
 * reduced, its opacity rises and falls; with motion reduced it stands still at full opacity.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Styling;

namespace DradeDor.Controls;

public sealed class EffortBar : Border
{
	public static readonly StyledProperty<bool> BreathingProperty =
		AvaloniaProperty.Register<EffortBar, bool>(nameof(Breathing), true);

	public static readonly StyledProperty<bool> ReducedMotionProperty =
		AvaloniaProperty.Register<EffortBar, bool>(nameof(ReducedMotion));

	/// <summary>
	/// One shared animation serves every bar: 1600 ms from opacity 1 down to 0.35, and Alternate
	/// plays it back up again, so a full dim-and-return cycle takes 3200 ms and repeats without
	/// end.
	/// </summary>
	private static readonly Animation Breath = new()
	{
		Duration = TimeSpan.FromMilliseconds(1600),
		IterationCount = IterationCount.Infinite,
		PlaybackDirection = PlaybackDirection.Alternate,
		Children =
		{
			new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(OpacityProperty, 1d) } },
			new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(OpacityProperty, 0.35d) } },
		},
	};

	public EffortBar()
	{
		// A looping animation runs from a style while the pseudo-class is set; it can't be Run.
		Styles.Add(new Style(x => x.OfType<EffortBar>().Class(":breathing")) { Animations = { Breath } });
	}

	public bool Breathing { get => GetValue(BreathingProperty); set => SetValue(BreathingProperty, value); }
	public bool ReducedMotion { get => GetValue(ReducedMotionProperty); set => SetValue(ReducedMotionProperty, value); }

	/// <summary>
	/// Setting the pseudo-class on attach makes a new bar start breathing under the defaults, where
	/// Breathing is true and ReducedMotion is false.
	/// </summary>
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		Restate();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// A change to IsVisible also re-runs Restate, but visibility does not enter the result;
		// the pseudo-class still comes only from Breathing and ReducedMotion.
		if (change.Property == BreathingProperty || change.Property == ReducedMotionProperty || change.Property == IsVisibleProperty)
		{
			Restate();
		}
	}

	/// <summary>
	/// When Breathing and ReducedMotion are both true, the pseudo-class is cleared and the style's
	/// animation stops; either flag changing back turns it on again.
	/// </summary>
	private void Restate() => PseudoClasses.Set(":breathing", Breathing && !ReducedMotion);
}

/// <summary>A tick drawn in <see cref="Stroke"/> once the work it marks is done
/// (<see cref="Shown"/>); it fades in unless motion is reduced.</summary>
public sealed class EffortCheck : Control
{
	public static readonly StyledProperty<Avalonia.Media.IBrush?> StrokeProperty =
		AvaloniaProperty.Register<EffortCheck, Avalonia.Media.IBrush?>(nameof(Stroke));

	public static readonly StyledProperty<bool> ShownProperty =
		AvaloniaProperty.Register<EffortCheck, bool>(nameof(Shown));

	public static readonly StyledProperty<bool> ReducedMotionProperty =
		AvaloniaProperty.Register<EffortCheck, bool>(nameof(ReducedMotion));

	static EffortCheck()
	{
		// Only Stroke and Shown force a redraw; ReducedMotion changes no pixels, it only decides
		// whether the fade runs.
		AffectsRender<EffortCheck>(StrokeProperty, ShownProperty);
	}

	public EffortCheck()
	{
		Width = 12;
		Height = 12;
	}

	public Avalonia.Media.IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
	public bool Shown { get => GetValue(ShownProperty); set => SetValue(ShownProperty, value); }
	public bool ReducedMotion { get => GetValue(ReducedMotionProperty); set => SetValue(ReducedMotionProperty, value); }

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// The fade runs only when Shown turns true, motion is not reduced and the control has a
		// top level; turning Shown off gives no fade-out, because Render simply stops drawing.
		if (change.Property == ShownProperty && Shown && !ReducedMotion && TopLevel.GetTopLevel(this) is not null)
		{
			// The task is discarded and cannot be cancelled, so the 200 ms fade runs to its end
			// even if Shown flips back meanwhile.
			_ = Motion.Fades.OpacityIn(TimeSpan.FromMilliseconds(200), Motion.SplineEasingFactory.FromControlPoints(0.33, 0, 0.10, 1))
				.RunAsync(this, CancellationToken.None);
		}
	}

	public override void Render(Avalonia.Media.DrawingContext context)
	{
		if (!Shown || Stroke is null)
		{
			return;
		}
		// The tick's points are fractions of the bounds; at the default 12 by 12 it runs from
		// (1.8, 6.6) to (4.8, 9.6) and then up to (10.2, 2.4).
		var w = Bounds.Width;
		var h = Bounds.Height;
		var pen = new Avalonia.Media.Pen(Stroke, 1.5, lineCap: Avalonia.Media.PenLineCap.Round);
		context.DrawLine(pen, new Point(w * 0.15, h * 0.55), new Point(w * 0.4, h * 0.8));
		context.DrawLine(pen, new Point(w * 0.4, h * 0.8), new Point(w * 0.85, h * 0.2));
	}
}
