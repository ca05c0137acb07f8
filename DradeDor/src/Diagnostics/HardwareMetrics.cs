/*
 * Publishes the latest hardware telemetry as observable gauges on a meter. The constructor
 * registers eleven gauges, and each gauge's callback reads the telemetry source's current snapshot
 * whenever a listener collects, so nothing is polled or stored here. A reading that is null yields
 * no measurement rather than a zero. Starting and stopping as a hosted service do nothing. Dispose
 * releases the meter, which ends every gauge with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.Hardware;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Diagnostics;

/// <summary>
/// Hardware pressure as observable gauges on the shared <c>Calletec.Hardware</c> meter.
/// </summary>
public sealed class HardwareMetrics : IHostedService, IDisposable
{
    private readonly ILatestSystemTelemetry _latest;

    public HardwareMetrics(ILatestSystemTelemetry latest)
    {
        // A null source throws here rather than inside a gauge callback at collection time.
        _latest = latest ?? throw new ArgumentNullException(nameof(latest));

        // This instance creates and owns the meter, and every gauge below is registered on it.
        Meter = new Meter("Calletec.Hardware");
        Meter.CreateObservableGauge(
            "calletec.gpu.utilization",
            () => Observe(_latest.Latest.GpuUtilPercent), unit: "%");
        Meter.CreateObservableGauge(
            "calletec.gpu.vram.used",
            () => Observe(_latest.Latest.VramUsedMb), unit: "MBy");
        Meter.CreateObservableGauge(
            "calletec.gpu.vram.total",
            () => Observe(_latest.Latest.VramTotalMb), unit: "MBy");
        Meter.CreateObservableGauge(
            "calletec.cpu.utilization",
            () => Observe(_latest.Latest.CpuPercent), unit: "%");
        Meter.CreateObservableGauge(
            "calletec.ram.used",
            () => Observe(_latest.Latest.RamUsedMb), unit: "MBy");
        Meter.CreateObservableGauge(
            "calletec.ram.total",
            () => Observe(_latest.Latest.RamTotalMb), unit: "MBy");
        Meter.CreateObservableGauge(
            "calletec.gpu.temperature",
            () => Observe(_latest.Latest.GpuTemperatureC), unit: "Cel");
        Meter.CreateObservableGauge(
            "calletec.gpu.power.draw",
            () => Observe(_latest.Latest.GpuPowerDrawWatts), unit: "W");
        Meter.CreateObservableGauge(
            "calletec.gpu.power.limit",
            () => Observe(_latest.Latest.GpuPowerLimitWatts), unit: "W");
        // The throttling flags go through the bool overload and carry no unit.
        Meter.CreateObservableGauge(
            "calletec.gpu.throttling.thermal",
            () => Observe(_latest.Latest.GpuThermalThrottling));
        Meter.CreateObservableGauge(
            "calletec.gpu.throttling.power",
            () => Observe(_latest.Latest.GpuPowerCapThrottling));
    }

    public Meter Meter { get; }

    /// <summary>
    /// A null value gives an empty sequence, so a missing reading is absent from the gauge rather
    /// than reported as 0.
    /// </summary>
    private static IEnumerable<Measurement<double>> Observe(double? value) =>
        value is { } present ? [new(present)] : [];

    /// <summary>
    /// A present int widens to double, so a reading of 8192 MB is reported as 8192.0.
    /// </summary>
    private static IEnumerable<Measurement<double>> Observe(int? value) =>
        value is { } present ? [new(present)] : [];

    private static IEnumerable<Measurement<double>> Observe(bool? value) =>
        value is { } present ? [new(present ? 1d : 0d)] : [];

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public void Dispose() => Meter.Dispose();
}
