/*
 * Lays out a single child at a fixed width-to-height ratio inside whatever room the parent offers,
 * with an optional cap on its long side. Measure and arrange both run the same static Fit
 * calculation, so the child is measured and placed at the same size, and a change to Ratio or
 * MaxSide starts a new measure pass.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>
/// A box locked to one WIDTH:HEIGHT shape: it sizes itself and its child to the largest rectangle of
/// that shape that fits the room it is offered.
/// </summary>
/// <remarks>
/// <para>
/// A <c>Viewbox</c> cannot do this on its own. It RESTRETCHES what it wraps instead, so a
/// wide landscape and a tall portrait drawn inside it would be pushed back to the same uniform shape.
/// When the height is unbounded the box takes the whole width, so a scroll viewer of unbounded
/// height still shows the picture at its real shape rather than at an invented square.
/// </para>
/// <para>
/// A ratio that is not a positive finite number falls back to a square.
/// </para>
/// </remarks>
public sealed class AspectBox : Decorator
{
    /// <summary>The width divided by the height to hold the child to.</summary>
    public static readonly StyledProperty<double> RatioProperty =
        AvaloniaProperty.Register<AspectBox, double>(nameof(Ratio), defaultValue: 1.0);

    /// <summary>
    /// The longest the child's long side may be, in logical pixels. Infinite by default, so only the
    /// room can make the picture smaller; a caller may set a real cap.
    /// </summary>
    public static readonly StyledProperty<double> MaxSideProperty =
        AvaloniaProperty.Register<AspectBox, double>(nameof(MaxSide), defaultValue: double.PositiveInfinity);

    static AspectBox()
    {
        // Registering both properties makes any change to Ratio or MaxSide invalidate measure, so
        // the box refits on its own.
        AffectsMeasure<AspectBox>(RatioProperty, MaxSideProperty);
    }

    public double Ratio
    {
        get => GetValue(RatioProperty);
        set => SetValue(RatioProperty, value);
    }

    public double MaxSide
    {
        get => GetValue(MaxSideProperty);
        set => SetValue(MaxSideProperty, value);
    }

    /// <summary>The largest rectangle of the given ratio that fits inside a room, with its long side no
    /// larger than maxSide (an infinite cap leaves that limit off).</summary>
    internal static Size Fit(Size room, double ratio, double maxSide)
    {
        // A zero, negative, NaN or infinite ratio becomes 1.0, which also keeps the division by
        // shape below finite.
        var shape = ratio > 0 && double.IsFinite(ratio) ? ratio : 1.0;
        var width = room.Width;
        var height = room.Height;

        // A room unbounded both ways takes the cap as its width, or nothing when there is no cap.
        if (double.IsInfinity(width) && double.IsInfinity(height))
        {
            // With no cap, a room that is unbounded both ways yields a 0x0 fit rather than an
            // infinite size.
            width = double.IsFinite(maxSide) ? maxSide : 0;
            height = double.PositiveInfinity;
        }

        // Width leads: the full width is taken and the height derived, switching to height-led
        // only on overflow. For example, a 400x300 room at 16/9 gives 400x225, while a 400x200
        // room gives 355.6x200.
        var fitWidth = double.IsInfinity(width) ? height * shape : width;
        var fitHeight = fitWidth / shape;
        if (fitHeight > height)
        {
            fitHeight = height;
            fitWidth = fitHeight * shape;
        }

        // maxSide caps the LONG side, so a tall shape is bounded by its height exactly as a wide one by
        // its width; the shape is kept and both sides come down together.
        var longest = Math.Max(fitWidth, fitHeight);
        // The longest > 0 test skips scaling an empty fit; for example, a 1000x500 fit with
        // maxSide 600 scales by 0.6 to 600x300.
        if (longest > maxSide && longest > 0)
        {
            double scale = maxSide / longest;
            fitWidth *= scale;
            fitHeight *= scale;
        }

        return new Size(Math.Max(0, fitWidth), Math.Max(0, fitHeight));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = Fit(availableSize, Ratio, MaxSide);
        Child?.Measure(size);

        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = Fit(finalSize, Ratio, MaxSide);
        // The child is placed at the fitted size from the box's top-left corner, and the same size
        // is reported back to the parent.
        Child?.Arrange(new Rect(size));

        return size;
    }
}
