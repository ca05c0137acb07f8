/*
 * Shows a photograph scaled down to fit a square of Box units and marks on it the part that a
 * larger scrolling view shows. That view is described by three properties the host keeps in step:
 * Extent, the full scrollable size; Viewport, the visible size; and Offset, the scroll position,
 * bound two ways. Render maps these onto the picture through Outline. Presses, drags and keys run
 * the reverse mapping through OffsetFor and OffsetAfter and write the result back to Offset. The
 * static helpers hold all the arithmetic and no state; _dragging is the only state, set on a left
 * press and cleared on release or lost capture.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using System;

namespace DradeDor.Controls;

// A map of a photograph. Draws the bitmap fitted in the control's box, aspect
// held, and one Frame-coloured rectangle over the part the viewport shows. A
// drag, or a click, pans the picture there and says so through Offset; Halo
// backs the frame where the picture is the same colour. Arrows move a quarter
// of a screen, Page Up and Page Down a whole one, Home and End to the top or
// the bottom.
public sealed class PhotographMap : Control, ICustomHitTest
{
    /// <summary>
    /// The picture drawn; null draws nothing and measures to zero.
    /// </summary>
    public static readonly StyledProperty<IImage?> ImageProperty =
        AvaloniaProperty.Register<PhotographMap, IImage?>(
            nameof(Image));

    /// <summary>
    /// Full size of the scrolled content, in the outside view's units. A zero or negative side
    /// makes the frame cover the whole picture.
    /// </summary>
    public static readonly StyledProperty<Size> ExtentProperty =
        AvaloniaProperty.Register<PhotographMap, Size>(
            nameof(Extent));

    /// <summary>
    /// Visible part of the scrolled content, in the same units as Extent.
    /// </summary>
    public static readonly StyledProperty<Size> ViewportProperty =
        AvaloniaProperty.Register<PhotographMap, Size>(
            nameof(Viewport));

    /// <summary>
    /// Top-left scroll position in Extent units. It binds two ways by default, so the clamped
    /// values this control writes flow back to the host.
    /// </summary>
    public static readonly StyledProperty<Vector> OffsetProperty =
        AvaloniaProperty.Register<PhotographMap, Vector>(
            nameof(Offset),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    // The biggest side the photograph is allowed to take.
    public static readonly StyledProperty<double> BoxProperty =
        AvaloniaProperty.Register<PhotographMap, double>(
            nameof(Box),
            96);

    /// <summary>
    /// Brush of the one-pixel viewport frame; null leaves it out.
    /// </summary>
    public static readonly StyledProperty<IBrush?> FrameProperty =
        AvaloniaProperty.Register<PhotographMap, IBrush?>(
            nameof(Frame));

    /// <summary>
    /// Brush of a three-pixel stroke under the frame, so one pixel of it shows on each side.
    /// </summary>
    public static readonly StyledProperty<IBrush?> HaloProperty =
        AvaloniaProperty.Register<PhotographMap, IBrush?>(
            nameof(Halo));

    // Draws the FocusInner and FocusOuter rings around the picture.
    public static readonly StyledProperty<bool> RingedProperty =
        AvaloniaProperty.Register<PhotographMap, bool>(
            nameof(Ringed),
            false);

    /// <summary>
    /// Two-pixel ring outside the inner one, drawn only when Ringed is set.
    /// </summary>
    public static readonly StyledProperty<IBrush?> FocusOuterProperty =
        AvaloniaProperty.Register<PhotographMap, IBrush?>(
            nameof(FocusOuter));

    /// <summary>
    /// One-pixel ring covering the pixel just outside the picture, drawn only when Ringed is set.
    /// </summary>
    public static readonly StyledProperty<IBrush?> FocusInnerProperty =
        AvaloniaProperty.Register<PhotographMap, IBrush?>(
            nameof(FocusInner));

    // An arrow key moves the view by a quarter of the screen.
    internal const double ArrowStepsPerScreen = 4;

    /// <summary>
    /// High-quality interpolation, since the map shrinks the photograph a long way.
    /// </summary>
    static readonly RenderOptions Smoothed = new()
    {
        BitmapInterpolationMode = BitmapInterpolationMode.HighQuality
    };

    /// <summary>
    /// True from a left press until release or lost capture; moves without it are ignored.
    /// </summary>
    bool _dragging;

    static PhotographMap()
    {
        // Focusable by default so the control can receive the navigation keys.
        FocusableProperty.OverrideDefaultValue<PhotographMap>(true);
        AffectsRender<PhotographMap>(
            ImageProperty,
            ExtentProperty,
            ViewportProperty,
            OffsetProperty,
            FrameProperty,
            HaloProperty,
            RingedProperty,
            FocusOuterProperty,
            FocusInnerProperty);
        // Only the picture and Box decide the size; the view properties never remeasure.
        AffectsMeasure<PhotographMap>(ImageProperty, BoxProperty);
    }

    public IImage? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    public Size Extent
    {
        get => GetValue(ExtentProperty);
        set => SetValue(ExtentProperty, value);
    }

    public Size Viewport
    {
        get => GetValue(ViewportProperty);
        set => SetValue(ViewportProperty, value);
    }

    public Vector Offset
    {
        get => GetValue(OffsetProperty);
        set => SetValue(OffsetProperty, value);
    }

    public double Box
    {
        get => GetValue(BoxProperty);
        set => SetValue(BoxProperty, value);
    }

    public IBrush? Frame
    {
        get => GetValue(FrameProperty);
        set => SetValue(FrameProperty, value);
    }

    public IBrush? Halo
    {
        get => GetValue(HaloProperty);
        set => SetValue(HaloProperty, value);
    }

    public bool Ringed
    {
        get => GetValue(RingedProperty);
        set => SetValue(RingedProperty, value);
    }

    public IBrush? FocusOuter
    {
        get => GetValue(FocusOuterProperty);
        set => SetValue(FocusOuterProperty, value);
    }

    public IBrush? FocusInner
    {
        get => GetValue(FocusInnerProperty);
        set => SetValue(FocusInnerProperty, value);
    }

    /// <summary>
    /// Fits the photograph in a box-by-box square, aspect held, rounded to whole units. A 4000 by
    /// 3000 photograph with Box 96 gives scale 0.024 and a size of 96 by 72. A zero or negative
    /// side or box gives a zero size.
    /// </summary>
    internal static Size SizeFor(Size photograph, double box)
    {
        if (photograph.Width <= 0 || photograph.Height <= 0 || box <= 0)
        {
            return default;
        }

        var scale = Math.Min(box / photograph.Width, box / photograph.Height);
        return new Size(Math.Round(photograph.Width * scale), Math.Round(photograph.Height * scale));
    }

    // The part of the map the viewport shows, clipped to the map. Without an
    // extent the whole map is shown.
    internal static Rect Outline(Size map, Size extent, Size viewport, Vector offset)
    {
        if (extent.Width <= 0 || extent.Height <= 0)
        {
            return new Rect(map);
        }

        // Offsets and sizes scale by map over extent. With a 96 by 72 map, extent 4000 by 3000,
        // viewport 1000 by 750 and offset 2000 by 1500, the rectangle is at 48, 36 and sized 24 by
        // 18.
        var x = map.Width * offset.X / extent.Width;
        var y = map.Height * offset.Y / extent.Height;
        // Min keeps a viewport larger than the content from outgrowing the map.
        var width = map.Width * Math.Min(1, viewport.Width / extent.Width);
        var height = map.Height * Math.Min(1, viewport.Height / extent.Height);
        return new Rect(x, y, width, height).Intersect(new Rect(map));
    }

    // Where the viewport centres on a point of the map, the offset clamped into
    // the reachable range. Points past either edge, and a map that has not been
    // measured yet, land on an edge.
    internal static Vector OffsetFor(Point at, Size map, Size extent, Size viewport)
    {
        // Dividing by a zero side would give infinities or NaN, so the top-left offset is returned
        // instead.
        if (map.Width <= 0 || map.Height <= 0)
        {
            return default;
        }

        // Converts the point to extent units and subtracts half the viewport so the point ends
        // centred. A click at 48, 36 on the map above gives 2000 - 500 = 1500 and 1500 - 375 =
        // 1125.
        var x = at.X / map.Width * extent.Width - viewport.Width / 2;
        var y = at.Y / map.Height * extent.Height - viewport.Height / 2;
        // Max with 0 keeps the upper bound at or above the lower one, since Math.Clamp throws when
        // min exceeds max.
        return new Vector(
            Math.Clamp(x, 0, Math.Max(0, extent.Width - viewport.Width)),
            Math.Clamp(y, 0, Math.Max(0, extent.Height - viewport.Height)));
    }

    // Where a key takes the view from an offset, or null where it takes none. An
    // arrow moves a quarter of the screen, Home and End go to the top or the
    // bottom, Page Up and Page Down move a screen. The result is clamped into the
    // range the offset can reach.
    internal static Vector? OffsetAfter(Key key, Vector offset, Size extent, Size viewport)
    {
        // end and floor are the largest reachable offsets; Max with 0 keeps them valid Math.Clamp
        // bounds when the viewport exceeds the content.
        var end = Math.Max(0, extent.Width - viewport.Width);
        var floor = Math.Max(0, extent.Height - viewport.Height);
        var stepX = viewport.Width / ArrowStepsPerScreen;
        var stepY = viewport.Height / ArrowStepsPerScreen;

        // Home and End leave X alone. Other keys give null, so OnKeyDown leaves their events
        // unhandled.
        var step = key switch
        {
            Key.Left => new Vector(offset.X - stepX, offset.Y),
            Key.Right => new Vector(offset.X + stepX, offset.Y),
            Key.Up => new Vector(offset.X, offset.Y - stepY),
            Key.Down => new Vector(offset.X, offset.Y + stepY),
            Key.PageUp => new Vector(offset.X, offset.Y - viewport.Height),
            Key.PageDown => new Vector(offset.X, offset.Y + viewport.Height),
            Key.Home => new Vector(offset.X, 0),
            Key.End => new Vector(offset.X, floor),
            _ => (Vector?)null
        };

        // With a viewport 1000 wide in a 4000 extent, Right from X 2900 gives 3150, clamped to
        // 3000.
        return step is { } point
            ? new Vector(Math.Clamp(point.X, 0, end), Math.Clamp(point.Y, 0, floor))
            : null;
    }

    // The whole box takes the pointer.
    public bool HitTest(Point point)
    {
        // The point is in the control's own coordinates, so the rectangle starts at zero.
        var placed = new Rect(Bounds.Size);
        return placed.Contains(point);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Read once so the null check and the drawing use the same value.
        var image = Image;
        if (image is null)
        {
            return;
        }

        var picture = new Rect(SizeFor(image.Size, Box));
        using (context.PushRenderOptions(Smoothed))
        {
            // Draws the whole image at SizeFor's size from the top-left corner, so the aspect
            // holds whatever size the control is arranged to.
            context.DrawImage(image, new Rect(image.Size), picture);
        }

        // The frame rounds this outward to pixels: an outline at 48.3, 36.7 sized 24 by 18 becomes
        // a frame at 48.5, 36.5 sized 23 by 17, whose stroke covers 24 pixels from 48. Max with 1
        // keeps a tiny outline visible.
        var outline = Outline(picture.Size, Extent, Viewport, Offset);

        // Centred on a half pixel, so the 1 px stroke lands on whole pixels and
        // Halo sits under it exactly.
        var frame = new Rect(
            Math.Floor(outline.X) + .5,
            Math.Floor(outline.Y) + .5,
            Math.Max(1, Math.Round(outline.Width) - 1),
            Math.Max(1, Math.Round(outline.Height) - 1));

        // Drawn first so the frame lies on top of it.
        if (Halo is { } halo)
        {
            context.DrawRectangle(null, new Pen(halo, 3), frame);
        }

        if (Frame is { } frameBrush)
        {
            context.DrawRectangle(null, new Pen(frameBrush, 1), frame);
        }

        // The inner ring closest in, the outer ring around it.
        if (Ringed)
        {
            if (FocusInner is { } inner)
            {
                context.DrawRectangle(null, new Pen(inner, 1), picture.Inflate(.5));
            }

            if (FocusOuter is { } outer)
            {
                // The two-unit stroke centred two units out spans one to three units outside the
                // picture, against the inner ring.
                context.DrawRectangle(null, new Pen(outer, 2), picture.Inflate(2));
            }
        }
    }

    // Navigation keys without modifiers move the view.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Keys already handled, and any pressed with a modifier, are left alone.
        if (e.Handled || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (OffsetAfter(e.Key, Offset, Extent, Viewport) is { } next)
        {
            // Setting Offset pushes the move through the two-way binding and redraws the frame.
            Offset = next;
            e.Handled = true;
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var image = Image;
        // availableSize is ignored; the control asks for SizeFor's size whatever space it is
        // given.
        return image is null
            ? default
            : SizeFor(image.Size, Box);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Other buttons pass through without starting a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragging = true;
        // Capture keeps moves and the release coming here when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
        // A press alone already centres the view on the point, so a plain click pans.
        MoveTo(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_dragging)
        {
            // Positions outside the control are clamped by OffsetFor to an edge.
            MoveTo(e.GetPosition(this));
            e.Handled = true;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_dragging)
        {
            _dragging = false;
            // Releases the capture taken on press.
            e.Pointer.Capture(null);
            e.Handled = true;
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Clears the drag when capture goes elsewhere, so later moves without a pressed button do
        // not pan.
        _dragging = false;
    }

    private void MoveTo(Point at)
    {
        // The map size is the same one Render uses, so the press point and the drawn frame
        // agree.
        var image = Image;
        var map = image is null ? Bounds.Size : SizeFor(image.Size, Box);
        Offset = OffsetFor(at, map, Extent, Viewport);
    }
}
