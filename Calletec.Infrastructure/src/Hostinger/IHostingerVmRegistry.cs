namespace Calletec.Infrastructure.Hostinger;

using Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// Which Hostinger VM (if any) was most recently submitted for a given role —
/// update submits the same role's already-installed VM again rather than
/// creating a second one beside it.
/// </summary>
public interface IHostingerVmRegistry
{
    /// <summary>
    /// Last-submitted VM id for <paramref name="role"/>, or null if none has
    /// ever been recorded — null is "nothing to update, create fresh", not an
    /// error (the empty-and-null convention).
    /// </summary>
    int? ResolveVmId(EndpointRole role);
}
