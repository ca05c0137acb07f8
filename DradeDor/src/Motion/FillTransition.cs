/*
 * An Avalonia transition for brush-valued properties that tweens the colour a brush paints. The
 * transition base calls Interpolate with the current progress. The brush Mix returns either
 * endpoint at 0 or 1. Between them, it reads each side's effective colour through Ink and builds a
 * new solid brush from the colour Mix. If either side is not a solid brush or null, it falls back
 * to switching at the halfway point.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace DradeDor.Motion;

// The one colour-fill tween the product shares, so the
// ceremony endings cannot drift into different ways of filling a shape. A
// brush does not tween on its own - it flips at the halfway point - which is
// why this interpolates the Color underneath.
public sealed class FillTransition : InterpolatingTransitionBase<IBrush>
{
    protected override IBrush Interpolate(
        double progress, IBrush from, IBrush to) =>
        Mix(from, to, progress)!;

    // Premultiplied between the two so fading a mark into being is not darker
    // through the middle: the plain component-wise mix of an opaque colour and
    // its transparent twin passes through the darker of the two. A straight
    // component lerp when both are opaque, byte for byte.
    internal static Color Mix(Color from, Color to, double progress)
    {
        // Out-of-range progress is clamped to the nearest endpoint colour.
        var t = Math.Clamp(progress, 0d, 1d);
        var fromAlpha = from.A / 255d;
        var toAlpha = to.A / 255d;
        var alpha = fromAlpha + (toAlpha - fromAlpha) * t;
        // Alpha only reaches zero when the colour is fully transparent at this point. Returning
        // early avoids the division by alpha below, and the result keeps the target's RGB.
        if (alpha <= 0d)
        {
            return Color.FromArgb(0, to.R, to.G, to.B);
        }
        // Weights each channel by its side's alpha, interpolates, then divides by the blended
        // alpha. Opaque red to transparent red at t=0.5 gives alpha 0.5 and red (255 + (0 − 255) ×
        // 0.5) / 0.5 = 255, where a plain mix would give 128.
        byte Channel(byte first, byte second)
        {
            var weightedFrom = first * fromAlpha;
            var weightedTo = second * toAlpha;
            return (byte)Math.Round(Math.Clamp(
                (weightedFrom + (weightedTo - weightedFrom) * t) / alpha, 0d, 255d));
        }
        return Color.FromArgb(
            (byte)Math.Round(alpha * 255d),
            Channel(from.R, to.R),
            Channel(from.G, to.G),
            Channel(from.B, to.B));
    }

    internal static IBrush? Mix(IBrush? from, IBrush? to, double progress)
    {
        if (progress <= 0d)
        {
            return from;
        }
        if (progress >= 1d)
        {
            return to;
        }
        // Across the brush forms a colour cannot be read out of - a gradient,
        // an image - the last honest behaviour is the switch the bare
        // transition already gave, not a tween into something that is not
        // there.
        var fromColor = Ink(from);
        var toColor = Ink(to);
        if (fromColor is null || toColor is null)
        {
            return progress < 0.5 ? from : to;
        }
        // The new brush carries the blended alpha in its colour, because Ink already folded each
        // source brush's Opacity into alpha.
        return new ImmutableSolidColorBrush(
            Mix(fromColor.Value, toColor.Value, progress));
    }

    // A solid brush's colour at the weight the sheet paints it: the opacity is
    // part of the ink, so a half-strength fill and its nearly-invisible
    // ancestor are not mistaken for the same colour. No brush reads as
    // transparent, so a shape with no fill retargets instead of popping.
    private static Color? Ink(IBrush? brush)
    {
        if (brush is null)
        {
            // A missing brush counts as transparent black. With zero alpha its channels carry no
            // weight, so fading in from no fill paints the target's own hue throughout.
            return Color.FromArgb(0, 0, 0, 0);
        }
        if (brush is not ISolidColorBrush solid)
        {
            return null;
        }
        // Worked example: colour alpha 255 at brush Opacity 0.5 gives 127.5, rounded to 128.
        var alpha = Math.Clamp(solid.Color.A * brush.Opacity, 0d, 255d);
        return Color.FromArgb((byte)Math.Round(alpha), solid.Color.R, solid.Color.G, solid.Color.B);
    }
}
