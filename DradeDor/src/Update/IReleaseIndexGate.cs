using Calletec.Core.Licensing.Ed25519;
using Velopack;

namespace DradeDor.Update;

/// <summary>
/// The release index check for one update attempt, held between the check and the install.
///
/// ProveAsync spends the check and says what may be installed; Demand is what install pays before
/// spending anything of its own.
/// </summary>
internal interface IReleaseIndexGate
{
    /// <summary>
    /// Fetches and verifies the index, and returns the manifest to install - the one the feed
    /// offered, with its deltas dropped where the index cannot vouch for them.
    /// </summary>
    /// <param name="installedVersion">The version on disk.</param>
    /// <param name="info">The check's answer.</param>
    /// <param name="cancellationToken">Cancels the fetch.</param>
    Task<UpdateInfo> ProveAsync(
        string installedVersion, UpdateInfo? info, CancellationToken cancellationToken);

    /// <summary>
    /// Repeats the decision for <paramref name="info"/>, the manifest Velopack is about to install,
    /// before it installs. The gate already holds everything it needs, so this does not touch the network.
    /// </summary>
    /// <param name="info">The manifest to install. Must be the one ProveAsync returned.</param>
    void Demand(UpdateInfo info);
}

/// <summary>
/// A gate that proves nothing, for the tests that exercise the adapters and the coordinator rather than
/// the rule.
/// </summary>
internal sealed class AcceptingReleaseIndexGate : IReleaseIndexGate
{
    /// <inheritdoc />
    public Task<UpdateInfo?> ProveAsync(
        string installedVersion, UpdateInfo? info, CancellationToken cancellationToken)
        => Task.FromResult(info);

    /// <inheritdoc />
    public void Demand(UpdateInfo info)
    {
    }
}
