/*
 * Decides which listed stores belong to this install, then deletes them all except those the
 * caller asks to keep. Ownership is an ordinal match on each listing's install tag. Untagged
 * stores count as this install's only when no listing carries a different tag. Failures while
 * listing or deleting are absorbed, so the sweep never stops a run, while cancellation still ends
 * it.
 */
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The orphan sweep as one sentence each side of a seam: <see cref="ThisInstalls"/> is
/// what is ours of this install, <see cref="SweepAsync"/> deletes them.
/// </summary>
/// <remarks>
/// <strong>Install ownership</strong>: the account's volumes are listed by whichever key
/// is in play; the sweep deletes only this install's, except that untagged stores are
/// treated as this install's legacy stores <strong>while no other install's tagged store
/// is on the account</strong>.
/// </remarks>
public static class RentedRunStoreSweep
{
    /// <summary>
    /// Of <paramref name="listed"/>, the ones this install owns and may delete.
    /// </summary>
    /// <remarks>
    /// Untagged stores belong to this install only while no other install's tagged store
    /// is on the account, so one install never hands another's legacy store to its own
    /// sweep.
    /// </remarks>
    public static IReadOnlyList<RentedRunStoreListing> ThisInstalls(
        IReadOnlyList<RentedRunStoreListing> listed,
        string thisInstall)
    {
        ArgumentNullException.ThrowIfNull(listed);
        // Example: tags "a", untagged and "b", with this install "a": "b" is another install, so
        // the untagged store is left out and only "a" is returned.
        var anotherInstallIsHere = listed.Any(listing =>
            listing.Install is { } install
            && !string.Equals(install, thisInstall, StringComparison.Ordinal));
        // Comparison is ordinal, so tags differing only in case count as different installs.
        return [.. listed.Where(listing => listing.Install is { } install
                ? string.Equals(install, thisInstall, StringComparison.Ordinal)
                : !anotherInstallIsHere)];
    }

    /// <summary>
    /// Deletes every store this install owns on the account that <paramref name="keep"/>
    /// does not name, and returns the ones deleted. The account's refusals and network
    /// failures are absorbed; cancellation is not.
    /// </summary>
    public static async System.Threading.Tasks.Task<IReadOnlyList<RentedRunStore>> SweepAsync(
        this IRentedRunStores stores,
        System.Collections.Generic.IReadOnlySet<string> keep,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stores);
        ArgumentNullException.ThrowIfNull(keep);
        IReadOnlyList<RentedRunStoreListing> listed;
        try
        {
            // If listing fails, the sweep returns empty and deletes nothing; an
            // OperationCanceledException is not caught and propagates.
            listed = await stores.ListOursAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (RunPodException)
        {
            return Array.Empty<RentedRunStore>();
        }
        catch (HttpRequestException)
        {
            return Array.Empty<RentedRunStore>();
        }

        var removed = new List<RentedRunStore>();
        foreach (var listing in ThisInstalls(listed, stores.ThisInstall))
        {
            // Keep is matched against the volume ID, so the caller names stores by ID, not by
            // name.
            if (keep.Contains(listing.Store.VolumeId))
            {
                continue;
            }

            try
            {
                // A delete answered false is neither counted nor retried here.
                if (await stores.DeleteAsync(listing.Store, cancellationToken).ConfigureAwait(false))
                {
                    removed.Add(listing.Store);
                }
            }
            catch (RunPodException)
            {
                // a store that could not be deleted is swept with the next run
            }
            catch (HttpRequestException)
            {
            }
        }

        // Only stores actually deleted are returned, so the caller can write a journal note for
        // each one.
        return removed;
    }
}
