/*
 * Where a rented run's endpoint must be put so its store can be reached: the volume and its data
 * centre, whether the volume is mounted on the card, and whether it outlives the run (the
 * standing store, a render session's, or one adopted from an earlier run).
 */
namespace Calletec.Infrastructure.RunPod.Provision;

public sealed record RentedRunPlacement(string VolumeId, string DataCentre, bool Mounted, bool OutlivesTheRun)
{
    /// <summary>The placement a store asks for.</summary>
    public static RentedRunPlacement For(RentedRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return new RentedRunPlacement(
            store.VolumeId, store.DataCentre, store.Mounted, store.Standing || store.Session || store.Adopted);
    }

    /// <summary>Whether the store's data centre is one of the places the rule allows.</summary>
    public bool IsInside(RunPlaceRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return rule.DataCenterIds.Any(id => string.Equals(id, DataCentre, StringComparison.OrdinalIgnoreCase));
    }
}
