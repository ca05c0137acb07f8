namespace Calletec.Infrastructure.Hardware;

/// <summary>A point-in-time GPU telemetry sample.</summary>
public sealed record GpuUtilizationReading(
    double? GpuUtilPercent,
    int? VramUsedMb,
    int? VramTotalMb,
    double? TemperatureC = null,
    double? PowerDrawWatts = null,
    double? PowerLimitWatts = null,
    bool? ThermalThrottling = null,
    bool? PowerCapThrottling = null)
{
    /// <summary>Neutral reading when telemetry is unavailable.</summary>
    public static GpuUtilizationReading Empty { get; } = new(null, null, null);
}
