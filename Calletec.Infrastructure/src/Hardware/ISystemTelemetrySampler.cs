/*
 * Takes telemetry samples on demand, either one for the whole device or one per local adapter
 * tagged with its index. Both calls are asynchronous and cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Reads a point-in-time picture of this device: CPU load, memory use and GPU activity.
/// </summary>
public interface ISystemTelemetrySampler
{
    Task<SystemTelemetrySample> SampleAsync(CancellationToken cancellationToken = default);

    /// <summary>Samples each local adapter, paired with its adapter index.</summary>
    Task<IReadOnlyList<(int AdapterIndex, SystemTelemetrySample Sample)>> SampleLocalAdaptersAsync(CancellationToken cancellationToken = default);
}
