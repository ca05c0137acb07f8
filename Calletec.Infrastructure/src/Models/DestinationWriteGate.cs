/*
 * Gives every destination path one single-slot semaphore, shared by all downloads aimed at it, so
 * only one holds the path at a time. AcquireAsync registers the caller under the path's full form
 * and then waits outside the lock. The returned Hold releases the slot on Dispose. Drop decrements
 * the claimant count and removes and disposes the entry only when it reaches zero.
 */
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.Models;

/// <summary>
/// Serialises a download's whole destination lifetime against other downloads aimed at the
/// same path: the temporary file is reconciled against the control sidecar while catalogues
/// are still resolving, so a second download can clear the live sidecar and kill the first
/// one's write in between. The gate holds from before the temporary file is reconciled to
/// after the destination is sealed or abandoned.
/// </summary>
internal static class DestinationWriteGate
{
    /// <summary>Keyed by full path, compared the way the host's file system compares paths.</summary>
    private static readonly Dictionary<string, Holder> Held = new(HostPaths.Comparer);
    /// <summary>
    /// Guards Held and every Waiting count; the semaphore waits themselves happen outside it.
    /// </summary>
    private static readonly Lock Gate = new();

    public static async Task<IDisposable> AcquireAsync(string destinationPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);

        // Full paths let relative and absolute spellings of one file, such as dir/../a.bin and
        // a.bin, share an entry.
        var key = Path.GetFullPath(destinationPath);
        Holder holder;
        using (Gate.EnterScope())
        {
            if (!Held.TryGetValue(key, out holder!))
            {
                holder = new Holder();
                Held[key] = holder;
            }

            // Counted before the wait so that a Drop by the current holder cannot remove the entry
            // this caller is about to wait on.
            holder.Waiting++;
        }

        try
        {
            // Waits outside the lock, so other paths and other claimants can register meanwhile.
            await holder.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait never took the slot, so only the count is dropped and Release is
            // not called.
            Drop(key, holder);
            throw;
        }

        return new Hold(key, holder);
    }

    private static void Drop(string key, Holder holder)
    {
        using (Gate.EnterScope())
        {
            holder.Waiting--;

            // Only the last claimant removes the entry, so a successor that registered between
            // the release and this drop cannot have its lane torn out from under it.
            if (holder.Waiting == 0 && Held.TryGetValue(key, out var current) && current == holder)
            {
                Held.Remove(key);
                // Disposed only when no claimant is counted, so no one is still waiting on or
                // holding it.
                holder.Semaphore.Dispose();
            }
        }
    }

    // Waiting counts the claimants holding or awaiting the semaphore, so the entry leaves the
    // map only with the last of them.
    private sealed class Holder
    {
        public SemaphoreSlim Semaphore { get; } = new(initialCount: 1, maxCount: 1);
        public int Waiting { get; set; }
    }

    private sealed class Hold(string key, Holder holder) : IDisposable
    {
        private bool _released;

        public void Dispose()
        {
            // Guards repeated Dispose: a second Release on a semaphore with maxCount 1 would throw
            // SemaphoreFullException, and a second Drop would undercount.
            if (_released)
            {
                return;
            }

            _released = true;
            // The slot is released before Drop, so a waiter can proceed while the count is
            // settled.
            holder.Semaphore.Release();
            Drop(key, holder);
        }
    }
}
