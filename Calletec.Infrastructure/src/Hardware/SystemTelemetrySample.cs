namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// One reading of this machine's GPU, CPU and memory. A null reading was not measured, which is
/// not the same as zero.
/// </summary>
public sealed record SystemTelemetrySample(
    double? GpuUtilPercent,
    int? VramUsedMb,
    int? VramTotalMb,
    double? CpuPercent,
    int? RamUsedMb,
    int? RamTotalMb,
    double? GpuTemperatureC,
    double? GpuPowerDrawWatts,
    double? GpuPowerLimitWatts,
    bool? GpuThermalThrottling,
    bool? GpuPowerCapThrottling)
{
    /// <summary>Nothing measured.</summary>
    public static SystemTelemetrySample Empty { get; } = new(null, null, null, null, null, null, null, null, null, null, null);
}
