namespace Calletec.Core.Cloud;

/// <summary>What the plane says one Island can do, with the truth it has and nothing it does not.</summary>
public sealed record CalletecCloudIslandCapabilities(
    string IslandId,
    bool IsLocalCapable,
    bool AllowsParallel,
    int MaxParallelWidth,
    IReadOnlyList<CalletecCloudQualitySpeedRow> Rows);
