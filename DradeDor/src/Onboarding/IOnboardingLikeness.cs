/*
 * The likeness the first-run flow attests for: its lifecycle, its name, and the two transitions
 * the flow may ask of it (the attesting seal and discarding the draft). OnboardingLikeness is the
 * implementation.
 */
using Calletec.Core.Lifecycle;

namespace DradeDor.Onboarding;

/// <summary>The onboarding flow's seam onto the likeness lifecycle.</summary>
public interface IOnboardingLikeness
{
    public LikenessLifecycle Lifecycle { get; }

    public string? Name { get; set; }

    /// <summary>Seals the attestation; returns the ceremony the transition ended in.</summary>
    public LikenessCeremony Attest();

    public void DiscardDraft();
}
