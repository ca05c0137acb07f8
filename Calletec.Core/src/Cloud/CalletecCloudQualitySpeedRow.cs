namespace Calletec.Core.Cloud;

/// <summary>One place a job can run, worded in the person's own terms: the quality they get, the speed it runs at, and what it costs.</summary>
public sealed record CalletecCloudQualitySpeedRow(
    string RowId,
    string QualityLabel,
    string SpeedLabel,
    CalletecCloudExecutionPlace Place,
    string TierId,
    decimal? PricePerJobUsd,
    int? MinVramMb = null);
