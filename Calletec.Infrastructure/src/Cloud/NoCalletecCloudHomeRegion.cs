/*
 * Supplies a home-region reader that always answers with no region, as an already completed task.
 */
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// The default home-region reader until the signed-in account's truth arrives: no caller crosses,
/// so a host wired without one can never place work in the declared home's shadow.
/// </summary>
internal sealed class NoCalletecCloudHomeRegion : ICalletecCloudHomeRegionReader
{
    /// <summary>
    /// The type holds no state, so a single shared instance serves every host.
    /// </summary>
    public static readonly ICalletecCloudHomeRegionReader Instance = new NoCalletecCloudHomeRegion();

    public Task<CloudHomeRegion?> TryReadHomeRegionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<CloudHomeRegion?>(null);
}
