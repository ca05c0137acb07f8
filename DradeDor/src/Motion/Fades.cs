/*
 * Builds Avalonia keyframe animations with a start cue and an end cue, forward fill, and the
 * caller's duration and easing. The opacity helpers animate Visual.Opacity, while ScaleXIn and
 * Settle set ScaleTransform's scale properties. Each call returns a fresh Animation for the caller
 * to run against its target.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Styling;

namespace DradeDor.Motion;

/// <summary>
/// The shared reveal form, the one place fades are built so every
/// opacity animation in the app carries one shape: a composited `Opacity`
/// playback, `Fill="Forward"` so the value holds after the animation ends
/// instead of reverting to the underlying local value, and the calling gate's
/// decelerate curve and duration. Grow gestures use the scale helper rather
/// than stacking two timed animations on the same properties.
///
/// Built at runtime rather than in markup so the reduced-motion branch can
/// bypass the construct entirely.
/// </summary>
internal static class Fades
{
    public static Animation Opacity(
        double from, double to, TimeSpan duration, Easing easing)
    {
        // The duration and easing come from the caller, so this file holds no timing of its own.
        var animation = new Animation
        {
            Duration = duration,
            Easing = easing,
            FillMode = FillMode.Forward
        };
        // Cue 0 and cue 1 are fractions of Duration, and the easing shapes the progress between
        // them. For example, Opacity(1, 0, ...) fades out fully over the whole duration.
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0d),
            Setters = { new Setter(Visual.OpacityProperty, from) }
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1d),
            Setters = { new Setter(Visual.OpacityProperty, to) }
        });
        return animation;
    }

    /// <summary>
    /// A fade-in always starts from fully transparent, whatever opacity the target had before.
    /// </summary>
    public static Animation OpacityIn(TimeSpan duration, Easing easing) =>
        Opacity(0d, 1d, duration, easing);

    /// <summary>
    /// Grows horizontally only, from zero width to full width. The vertical scale is left
    /// untouched.
    /// </summary>
    public static Animation ScaleXIn(TimeSpan duration, Easing easing)
    {
        var animation = new Animation
        {
            Duration = duration,
            Easing = easing,
            FillMode = FillMode.Forward
        };
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0d),
            Setters = { new Setter(ScaleTransform.ScaleXProperty, 0d) }
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1d),
            Setters = { new Setter(ScaleTransform.ScaleXProperty, 1d) }
        });
        return animation;
    }

    // One grow gesture on both axes, from the given scale to the target.
    public static Animation Settle(
        double from, double to, TimeSpan duration, Easing easing)
    {
        var animation = new Animation
        {
            Duration = duration,
            Easing = easing,
            FillMode = FillMode.Forward
        };
        // Both axes sit in the same keyframe, so they move in step. Settle(0.9, 1, ...) grows
        // uniformly from 90% to full size.
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0d),
            Setters =
            {
                new Setter(ScaleTransform.ScaleXProperty, from),
                new Setter(ScaleTransform.ScaleYProperty, from)
            }
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1d),
            Setters =
            {
                new Setter(ScaleTransform.ScaleXProperty, to),
                new Setter(ScaleTransform.ScaleYProperty, to)
            }
        });
        return animation;
    }
}
