/*
 * Animates a newly shown wizard step according to a transition plan. An opacity fade always runs,
 * and a rise from a vertical offset runs unless the plan asks for reduced motion or has no offset.
 * The task completes when every animation started has finished. A separate method sets the
 * finished state directly, without running a clock.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using DradeDor.Motion;

namespace DradeDor.Navigation;

/// <summary>
/// Runs a <see cref="WizardTransitionPlan"/> against one content control: a
/// fade-in with a small rise in from below.
///
/// <para>
/// Motion lives here rather than in the presentation model: it needs an
/// Avalonia control to animate and a clock to run on.
/// </para>
/// </summary>
public static class WizardStepAnimator
{
    /// <summary>
    /// Play <paramref name="plan"/> against <paramref name="target"/>: the
    /// incoming step eases in, and — unless the plan says motion is off — rises
    /// a few pixels from <see cref="WizardTransitionPlan.FromOffsetY"/> to rest.
    ///
    /// <para>
    /// The render transform is established at the FROM value before any
    /// animation runs, so nothing reads at the full offset for a frame.
    /// </para>
    /// </summary>
    public static async Task RunAsync(
        Control target,
        WizardTransitionPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(plan);

        // The fade runs even under reduced motion; only the rise is dropped.
        var fade = Fades.OpacityIn(plan.Duration, plan.Easing);
        var rides = new List<Task> { fade.RunAsync(target, cancellationToken) };

        // A zero offset means the rise would not move, so it is skipped as well as under reduced
        // motion.
        if (!plan.ReducedMotion && plan.FromOffsetY != 0)
        {
            // A render transform, not a margin: Arrange ignores it, so the rise
            // — like the fade — never re-lays-out the shell.
            target.RenderTransform = new TranslateTransform(0, plan.FromOffsetY);

            // Both animations share the plan's duration and easing, so the fade and rise finish
            // together. FillMode.Forward keeps the final Y of 0 after the clock stops.
            var rise = new Animation
            {
                Duration = plan.Duration,
                Easing = plan.Easing,
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame
                    {
                        // The first key frame restates the start offset, matching the transform
                        // set just above.
                        Cue = new Cue(0d),
                        Setters = { new Setter(TranslateTransform.YProperty, plan.FromOffsetY) },
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1d),
                        Setters = { new Setter(TranslateTransform.YProperty, 0d) },
                    },
                },
            };

            // The rise shares the caller's cancellation token with the fade.
            rides.Add(rise.RunAsync(target, cancellationToken));
        }

        // Completes once the fade and any rise have finished. A cancellation or failure in either
        // surfaces from this await.
        await Task.WhenAll(rides).ConfigureAwait(false);
    }

    /// <summary>
    /// Leave <paramref name="target"/> exactly as an animation run would:
    /// opaque, no transform. The final settled state, applied directly,
    /// without running any clock.
    /// </summary>
    public static void ApplyAtRest(Control target, WizardTransitionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(plan);

        // Sets the values a run ends on: full opacity and no transform at all, rather than a zero
        // translate.
        target.Opacity = 1.0;
        target.RenderTransform = null;
    }
}
