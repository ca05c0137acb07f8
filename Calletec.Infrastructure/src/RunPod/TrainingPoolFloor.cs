/*
 * Rules on a training contract's nominated pools against a catalogue of cards. Pool names are
 * trimmed and compared case-insensitively, and cards outside the nominated pools are ignored. Each
 * remaining card either clears the memory floor or is recorded as excluded. Pools that no card
 * matched come back as unlisted, and the ruling can place only when none are unlisted and some
 * card cleared the floor.
 */
using System.Linq;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.RunPod.Model;
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Judges whether the training contract's GPU pools can actually be <b>placed</b>.
/// A pool can be listed and still be unusable when none of its cards clears the rented memory
/// floor (see <see cref="GpuOfferPolicy.MeetsRentedMemoryFloor"/>). Such short cards are
/// reported, and so is any nominated pool that the catalogue does not list.
///
/// <para>Pure: a catalogue and a pool set in, a ruling out.</para>
/// </summary>
public sealed record TrainingPoolFloor(
    IReadOnlyList<string> ExcludedTypes,
    IReadOnlyList<string> UnlistedPools,
    bool ClearsTheFloor)
{
    /// <summary>Placeable only when every nominated pool is in the catalogue and at least one
    /// of its cards clears the memory floor.</summary>
    public bool CanPlace => UnlistedPools.Count == 0 && ClearsTheFloor;

    /// <param name="catalogue">The GraphQL catalogue — the cards and their pools.</param>
    /// <param name="pools">The pools the training contract nominates.</param>
    public static TrainingPoolFloor Judge(
        IReadOnlyList<RunPodGpuType> catalogue, IReadOnlyList<string> pools)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(pools);

        // Blank entries are dropped and names are trimmed, so " A100" and "a100" nominate the same
        // pool.
        var nominated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pool in pools)
            if (!string.IsNullOrWhiteSpace(pool)) nominated.Add(pool.Trim());

        // Only a pool the catalogue actually names counts as listed; a nominated pool with no
        // card in the catalogue is reported as unlisted.
        var recognised = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One passing card in any nominated pool is enough to set this; it is not tracked per
        // pool.
        var kept = false;
        var excluded = new List<string>();
        // Excluded ids are deduplicated case-insensitively, so a card listed twice is reported
        // once, and cards with blank ids are never reported.
        var refused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in catalogue)
        {
            if (string.IsNullOrWhiteSpace(card.Pool) || !nominated.Contains(card.Pool.Trim()))
                continue;

            recognised.Add(card.Pool.Trim());
            if (GpuOfferPolicy.MeetsRentedMemoryFloor(card.Memory)) kept = true;
            else if (!string.IsNullOrWhiteSpace(card.Id) && refused.Add(card.Id))
                excluded.Add(card.Id);
        }

        var unlisted = new List<string>();
        // Walks the caller's list so unlisted names keep its order and first spelling; for
        // example, pools ["H100", "h100 "] with no H100 card yield ["H100"].
        foreach (var pool in pools)
            if (!string.IsNullOrWhiteSpace(pool)
                && !recognised.Contains(pool.Trim())
                && !unlisted.Contains(pool.Trim(), StringComparer.OrdinalIgnoreCase))
                unlisted.Add(pool.Trim());

        return new TrainingPoolFloor(excluded, unlisted, kept);
    }
}
