namespace Calletec.Core.Cloud;

/// <summary>The plane's honest read of how long a job is likely to take.</summary>
public sealed record CalletecCloudEstimate(
    TimeSpan Median,
    TimeSpan NineInTen,
    bool Measured);
