/*
 * Holds one scheduled brief: the chosen term references plus its scene, render and assessment
 * data. Two linear lookups read the term list.
 */
using System;
using System.Collections.Generic;

namespace Calletec.Core.Rendering.Sittings;

public sealed record CraftScheduledBrief(
    int Index,
    IReadOnlyList<CraftReference> Terms,
    SceneShape Shape,
    SceneSize Size,
    double LoraMultiplier,
    long Seed,
    int NumImages,
    CraftCompatibilityAssessment Assessment)
{
    public const int OneImage = 1;

    /// <summary>
    /// Returns the term of the first reference on this axis, matched ordinally, or null when none
    /// matches.
    /// </summary>
    public string? TermOn(string axisId)
    {
        foreach (CraftReference reference in Terms)
        {
            if (string.Equals(reference.AxisId, axisId, StringComparison.Ordinal))
                return reference.TermId;
        }
        return null;
    }

    /// <summary>
    /// Scans the terms with == and stops at the first match.
    /// </summary>
    public bool Carries(CraftReference reference)
    {
        foreach (CraftReference carried in Terms)
        {
            if (carried == reference) return true;
        }
        return false;
    }
}
