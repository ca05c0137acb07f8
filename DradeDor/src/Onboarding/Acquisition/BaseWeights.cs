/*
 * Classifies model artifacts as base weights by their Component value, so every filter that skips
 * them uses the same rule.
 */
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The single classification of which artifacts are base weights — the subset a
/// machine that does not train locally skips. One definition that every consumer must share.</summary>
internal static class BaseWeights
{
    /// <summary>True for the training and inference artifacts.</summary>
    public static bool Is(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // The match is exact and case-sensitive, and a null Component is never a base weight.
        return artifact.Component is "training" or "inference";
    }
}
