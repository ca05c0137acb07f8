/*
 * Holds the one current likeness lifecycle, starting as a new draft, and replaces it with whatever
 * each transition returns.
 */
using Calletec.Core.Lifecycle;

namespace DradeDor.Onboarding;

/// <summary>
/// The wizard's attesting-stage seam onto the likeness lifecycle. The shell owns
/// the transition: a stage never holds <see cref="LikenessLifecycle"/> as its
/// own state; it names a lifecycle transition and reads the result back.
/// </summary>
public sealed class OnboardingLikeness : IOnboardingLikeness
{
    private LikenessLifecycle _lifecycle = LikenessLifecycle.NewDraft();

    public LikenessLifecycle Lifecycle => _lifecycle;

    public string? Name { get; set; }

    public LikenessCeremony Attest()
    {
        var step = _lifecycle.Attest();
        // A transition returns a new lifecycle, so storing it is what advances the stage; only the
        // ceremony goes back to the caller.
        _lifecycle = step.Lifecycle;
        return step.Ceremony;
    }

    public void DiscardDraft()
    {
        _lifecycle = _lifecycle.DiscardDraft().Lifecycle;
    }
}
