/*
 * Takes the worker's single GPU lease for a job. Whether the acquisition finished at once decides
 * if the job waited. Only a pending acquisition gets the waiting report, which an empty report
 * replaces once the lease arrives.
 */
using System.Runtime.CompilerServices;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Worker.Render;

/// <summary>
/// Acquires the worker-wide GPU lease, reporting the placeholder waiting
/// state while another job holds the card.
/// </summary>
public static class GpuTurn
{
    /// <summary>
    /// Progress message reported while waiting for the GPU lease.
    /// </summary>
    public const string WaitingMessage = "Waiting for the graphics card.";

    /// <summary>
    /// Acquires the lease, first reports the waiting placeholder when it is
    /// contended, and clears that placeholder once the turn is taken.
    /// </summary>
    /// <param name="lease">The worker-wide GPU lease.</param>
    /// <param name="context">The running job receiving progress.</param>
    /// <param name="cancellationToken">Used to abandon the wait.</param>
    /// <returns>The turn, and whether the job waited for it.</returns>
    public static async Task<(IAsyncDisposable Turn, bool Waited)> TakeAsync(
        IGpuLease lease,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(context);

        // Acquisition starts before anything is reported, so an uncontended lease shows up as
        // already complete.
        var acquire = lease.AcquireAsync(cancellationToken);
        // A completed acquisition reports nothing and returns Waited as false; awaiting it still
        // raises any fault or cancellation.
        if (acquire.IsCompleted)
        {
            return (await acquire.ConfigureAwait(false), false);
        }

        context.Report(new JobProgress { WaitingForGpu = true, Message = WaitingMessage });
        var turn = await acquire.ConfigureAwait(false);
        // A default JobProgress replaces the waiting report once the turn is held.
        context.Report(new JobProgress());
        return (turn, true);
    }
}
