/*
 * Hardware contracts for GPU queries through the NVIDIA tool, reading the power source, and
 * choosing between local and rented-card work.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Asks the NVIDIA driver tool about this device's GPU.
/// </summary>
public interface INvidiaSmiShim
{
    Task<NvidiaSmiResult> QueryAsync(CancellationToken cancellationToken = default);

    Task<NvidiaSmiResult> QueryUtilizationAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Whether the machine is on mains power or running on its battery, or
/// <see cref="PowerSource.Unknown"/> where that cannot be read.
/// </summary>
public interface IPowerSourceReader
{
    /// <summary>
    /// Synchronous, and answers Unknown rather than failing when the source cannot be read.
    /// </summary>
    PowerSource Read();
}

/// <summary>
/// Decides where work runs: on this computer or on a rented card.
/// </summary>
public interface IRenderRoad
{
    /// <summary>
    /// Returns a ValueTask, so a decision available without waiting need not allocate a task.
    /// </summary>
    ValueTask<RenderRoadDecision> DecideAsync(CancellationToken cancellationToken = default);
}
