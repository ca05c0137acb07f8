/*
 * Samples a one-moment load reading that joins GPU figures from the query shim with CPU and RAM
 * figures from sources chosen per operating system. SampleAsync reads one GPU, the one the
 * pinned-index callback names at call time. SampleLocalAdaptersAsync returns a row per GPU, and
 * every row shares one CPU and RAM reading. CPU load is the difference between two cumulative time
 * readings, so the sampler keeps the previous reading under a lock, and each call from either
 * method moves that baseline forward. The first CPU read after construction therefore gives no
 * figure, and any figure that cannot be read stays null instead of failing the call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Calletec.Infrastructure.Hardware
{
    public sealed class SystemTelemetrySampler : ISystemTelemetrySampler
    {
        /// <summary>
        /// Binary megabytes of 1,048,576 bytes, so 16 GiB of memory reports as 16384.
        /// </summary>
        private const ulong BytesPerMb = 1024UL * 1024UL;

        private readonly INvidiaSmiShim _nvidiaSmi;
        private readonly ICpuTimesSource _cpuTimes;
        private readonly IMemoryStatusSource _memoryStatus;
        /// <summary>
        /// Invoked on every SampleAsync call, so the pinned GPU can change between samples without
        /// building a new sampler.
        /// </summary>
        private readonly Func<int?>? _pinnedGpuIndex;
        private readonly Lock _cpuGate = new();
        /// <summary>
        /// These hold the counters from the last successful read and are guarded by _cpuGate;
        /// SampleCpu measures against them and then replaces them.
        /// </summary>
        private bool _hasCpuBaseline;
        private ulong _previousIdleTime;
        private ulong _previousKernelTime;
        private ulong _previousUserTime;

        /// <summary>Serves one GPU; a telemetry consumer no longer reads GPU 0 just because.</summary>
        public SystemTelemetrySampler(INvidiaSmiShim nvidiaSmi, Func<int?>? pinnedGpuIndex = null)
            : this(nvidiaSmi, DefaultCpuTimes(), DefaultMemoryStatus(), pinnedGpuIndex) { }

        /// <summary>
        /// Linux gets its own sources, and every other system falls back to the Windows ones.
        /// </summary>
        internal static ICpuTimesSource DefaultCpuTimes() =>
            OperatingSystem.IsLinux() ? new LinuxCpuTimesSource() : new WindowsCpuTimesSource();

        internal static IMemoryStatusSource DefaultMemoryStatus() =>
            OperatingSystem.IsLinux() ? new LinuxMemoryStatusSource() : new WindowsMemoryStatusSource();

        /// <summary>
        /// Takes the CPU and memory sources directly; the public constructor passes the per-OS
        /// defaults here.
        /// </summary>
        internal SystemTelemetrySampler(
            INvidiaSmiShim nvidiaSmi, ICpuTimesSource cpuTimes, IMemoryStatusSource memoryStatus,
            Func<int?>? pinnedGpuIndex = null)
        {
            ArgumentNullException.ThrowIfNull(nvidiaSmi);
            ArgumentNullException.ThrowIfNull(cpuTimes);
            ArgumentNullException.ThrowIfNull(memoryStatus);
            _nvidiaSmi = nvidiaSmi;
            _cpuTimes = cpuTimes;
            _memoryStatus = memoryStatus;
            _pinnedGpuIndex = pinnedGpuIndex;
        }

        /// <summary>
        /// The GPU query is awaited first, and CPU and RAM are then read synchronously into the
        /// same sample.
        /// </summary>
        public async Task<SystemTelemetrySample> SampleAsync(CancellationToken cancellationToken = default) =>
            ComposeSample(await SampleGpuAsync(_pinnedGpuIndex?.Invoke(), cancellationToken).ConfigureAwait(false),
                SampleCpu(), SampleRam());

        /// <summary>Line N is GPU N, so a job's own `--cuda-device` is its own row.</summary>
        public async Task<IReadOnlyList<(int AdapterIndex, SystemTelemetrySample Sample)>> SampleLocalAdaptersAsync(
            CancellationToken cancellationToken = default)
        {
            // CPU is read once and reused for every adapter row, because each read moves the
            // baseline and a second read would only measure the moment since the first.
            var cpuPercent = SampleCpu();
            var (ramUsedMb, ramTotalMb) = SampleRam();
            var result = await _nvidiaSmi.QueryUtilizationAsync(cancellationToken).ConfigureAwait(false);
            var rows = result.Succeeded
                ? NvidiaSmiParser.ParseUtilizationRows(result.StandardOutput)
                : Array.Empty<GpuUtilizationReading>();
            // A failed query, or output with no parsable rows, still gives one row at index 0 with
            // CPU and RAM filled in and GPU figures empty.
            if (rows.Count == 0)
            {
                return
                [
                    (0, ComposeSample(GpuUtilizationReading.Empty, cpuPercent, (ramUsedMb, ramTotalMb))),
                ];
            }

            var samples = new List<(int GpuIndex, SystemTelemetrySample Sample)>(rows.Count);
            // A row's position in the parsed output is taken as its GPU index.
            for (var i = 0; i < rows.Count; i++)
            {
                samples.Add((i, ComposeSample(rows[i], cpuPercent, (ramUsedMb, ramTotalMb))));
            }

            return samples;
        }

        // GPU figures that cannot be read stay empty rather than a request failing.
        private static SystemTelemetrySample ComposeSample(
            GpuUtilizationReading gpu, double? cpuPercent, (int? UsedMb, int? TotalMb) ram) => new(
            gpu.GpuUtilPercent, gpu.VramUsedMb, gpu.VramTotalMb, cpuPercent,
            ram.UsedMb, ram.TotalMb, gpu.TemperatureC, gpu.PowerDrawWatts, gpu.PowerLimitWatts,
            gpu.ThermalThrottling, gpu.PowerCapThrottling);

        private async Task<GpuUtilizationReading> SampleGpuAsync(int? gpuIndex, CancellationToken cancellationToken)
        {
            var result = await _nvidiaSmi.QueryUtilizationAsync(cancellationToken).ConfigureAwait(false);
            return result.Succeeded
                ? NvidiaSmiParser.ParseUtilization(result.StandardOutput, gpuIndex)
                : GpuUtilizationReading.Empty;
        }

        private double? SampleCpu()
        {
            if (!_cpuTimes.TryGetTimes(
                    out var idleTime, out var kernelTime, out var userTime))
            {
                return null;
            }

            // The read and the replacement of the baseline happen under one lock, so two callers
            // cannot mix halves of each other's counters.
            using var _ = _cpuGate.EnterScope();
            // Only arm on a successful baseline - a failed round must not leave a false
            // _hasCpuBaseline that would surface 0% on the next call instead of null.
            var hadBaseline = _hasCpuBaseline;
            var previousIdleTime = _previousIdleTime;
            var previousKernelTime = _previousKernelTime;
            var previousUserTime = _previousUserTime;
            // The baseline is replaced even when this call then returns null, so after a counter
            // runs backwards the next call measures from the new values.
            _hasCpuBaseline = true;
            _previousIdleTime = idleTime;
            _previousKernelTime = kernelTime;
            _previousUserTime = userTime;

            // With no earlier reading, or with any counter lower than before, the result is null
            // rather than a wrapped unsigned difference.
            if (!hadBaseline || idleTime < previousIdleTime
                || kernelTime < previousKernelTime || userTime < previousUserTime)
            {
                return null;
            }

            // Example: idle goes 100→150, kernel 500→600 and user 200→300, so idleDelta is 50 and
            // totalDelta is 200; busy time is 150 of 200, which gives 75%.
            var idleDelta = idleTime - previousIdleTime;
            var totalDelta = kernelTime - previousKernelTime + (userTime - previousUserTime);
            // Two reads with no time counted between them would divide by zero, so they give no
            // figure.
            if (totalDelta == 0)
            {
                return null;
            }

            // If idle exceeds the total, busy time floors at 0, and the percentage is clamped to
            // the range 0 to 100.
            return Math.Clamp(
                (double)(totalDelta > idleDelta ? totalDelta - idleDelta : 0) / totalDelta * 100.0, 0, 100);
        }

        private (int? UsedMb, int? TotalMb) SampleRam()
        {
            // A failed read and a zero total both count as unreadable, so neither RAM figure is
            // reported.
            if (!_memoryStatus.TryGetStatus(out var totalBytes, out var availableBytes) || totalBytes == 0)
            {
                return (null, null);
            }

            // Used memory is total minus available, floored at zero if available is the larger.
            return (ToMb(totalBytes > availableBytes ? totalBytes - availableBytes : 0), ToMb(totalBytes));
        }

        /// <summary>
        /// Integer division drops partial megabytes, and the cast is capped at int.MaxValue.
        /// </summary>
        private static int ToMb(ulong bytes) => (int)Math.Min(bytes / BytesPerMb, int.MaxValue);
    }
}
