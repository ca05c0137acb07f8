/*
 * The wizard's motion: built with the app's motion values, the wizard carries the transition plan
 * a step change plays (WizardStepAnimator): the panel's duration and entrance easing, a short rise,
 * and under reduced motion the crossfade alone.
 */
using Avalonia.Animation.Easings;
using DradeDor.Motion;

namespace DradeDor.Navigation;

public sealed partial class WizardViewModel
{
    /// <summary>The rise a step's screen eases in from, in pixels.</summary>
    private const double RiseFrom = 8;

    public WizardViewModel(IEnumerable<IWizardStep> steps, IAppMotion motion)
        : this(steps)
    {
        ArgumentNullException.ThrowIfNull(motion);
        Transition = new WizardTransitionPlan(
            motion.ReducedMotion ? motion.ReducedCrossfade : motion.Panel,
            motion.EntranceEasing,
            motion.ReducedMotion,
            motion.ReducedMotion ? 0 : RiseFrom);
    }

    /// <summary>How a step change plays; null for a wizard built without motion values.</summary>
    public WizardTransitionPlan? Transition { get; }
}

/// <summary>One step change's motion: duration, easing, and the rise it starts from.</summary>
public sealed record WizardTransitionPlan(TimeSpan Duration, Easing Easing, bool ReducedMotion, double FromOffsetY);
