namespace DradeDor.Sections.CloudGpu;

/// <summary>A screen that shows the Calletec Cloud tiers as quality against speed.</summary>
public interface ICalletecCloudQualitySpeedHost
{
    /// <summary>One row per tier; empty while there is nothing to compare.</summary>
    IReadOnlyList<CalletecCloudQualitySpeedRowViewModel> CalletecCloudQualitySpeedRows { get; }

    /// <summary>Whether the comparison is shown.</summary>
    bool ShowsCalletecCloudQualitySpeed { get; }
}

/// <summary>One Calletec Cloud tier in the quality and speed comparison.</summary>
/// <param name="Tier">The tier's name.</param>
/// <param name="Line">What the tier gives, in words.</param>
public sealed record CalletecCloudQualitySpeedRowViewModel(string Tier, string Line);
