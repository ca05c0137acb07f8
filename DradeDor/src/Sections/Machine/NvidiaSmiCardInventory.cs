/*
 * Reads the machine's graphics cards by running the shared shim's query on a thread-pool task and
 * parsing its standard output into GpuInfo records; a query that does not succeed yields an empty
 * array.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.Hardware;

namespace DradeDor.Sections.Machine;

/// <summary>
/// Machine-page adapter around the shared <see cref="INvidiaSmiShim"/>.
/// Callers receive only the shared <see cref="GpuInfo"/> model.
/// </summary>
public sealed class NvidiaSmiCardInventory(INvidiaSmiShim nvidiaSmi) : IMachineCardInventory
{
    /// <summary>
    /// Fails at construction rather than at the first read.
    /// </summary>
    private readonly INvidiaSmiShim _nvidiaSmi = nvidiaSmi ?? throw new ArgumentNullException(nameof(nvidiaSmi));

    /// <summary>
    /// Runs the shared shim's query off the caller's synchronization
    /// context.  A query that does not succeed yields an empty list.
    /// </summary>
    public async ValueTask<IReadOnlyList<GpuInfo>> ReadAsync(CancellationToken cancellationToken = default)
    {
        // The token also goes to Task.Run, so a cancellation before the task starts skips the
        // query; ConfigureAwait(false) keeps parsing off the caller's context.
        NvidiaSmiResult result = await Task.Run(() => _nvidiaSmi.QueryAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        return result.Succeeded ? NvidiaSmiParser.Parse(result.StandardOutput) : Array.Empty<GpuInfo>();
    }
}
