/*
 * Where a card's identity score stands against the published floor: above it, below it, or
 * unmeasured when the frame was not scored.
 */
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>A card's identity score against the floor.</summary>
public enum IdentityFloorBand
{
    /// <summary>No score to compare.</summary>
    Unmeasured,
    /// <summary>Scored below the floor.</summary>
    Below,
    /// <summary>Scored at or above the floor.</summary>
    Above,
}

/// <summary>Sorts cards into floor bands.</summary>
public static class IdentityFloorSink
{
    /// <summary>The band of this card, against <see cref="IdentityScorePolicy.PublishedCosineThreshold"/>.</summary>
    public static IdentityFloorBand Band(SceneImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.IdentityVerdict != IdentityScoreVerdict.Scored || image.IdentityScore is not double score || !double.IsFinite(score))
            return IdentityFloorBand.Unmeasured;
        return score >= IdentityScorePolicy.PublishedCosineThreshold ? IdentityFloorBand.Above : IdentityFloorBand.Below;
    }
}
