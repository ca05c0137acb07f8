/*
 * The stores a sweep must leave: every store something still owns, the live render session's,
 * the standing store and the one it is leaving, and the store the request itself names.
 */
using System.Diagnostics.CodeAnalysis;

namespace Calletec.Infrastructure.RunPod;

public static class RentedRunStoreKeep
{
    /// <summary>
    /// The volume ids to keep; false when ownership cannot be read, in which case nothing may be
    /// swept.
    /// </summary>
    public static bool TryOf(
        IRentedRunStoreOwnership ownership,
        IRenderSessionStore? sessions,
        IStandingStoreRecord? standing,
        RentedRunStore? replacing,
        [NotNullWhen(true)] out IReadOnlySet<string>? keep)
    {
        ArgumentNullException.ThrowIfNull(ownership);
        keep = null;
        var live = ownership.LiveVolumeIds();
        if (live.Unreadable)
            return false;

        var kept = new HashSet<string>(live.Value, StringComparer.Ordinal);
        if (sessions?.Current is { } session)
            kept.Add(session.Store.VolumeId);
        if (standing?.Current is { } current)
        {
            kept.Add(current.Store.VolumeId);
            if (current.Leaving is { } leaving)
                kept.Add(leaving.VolumeId);
        }

        if (replacing is not null)
            kept.Add(replacing.VolumeId);
        keep = kept;
        return true;
    }
}
