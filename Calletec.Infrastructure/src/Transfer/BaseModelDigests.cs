/*
 * Builds the set of prohibited assets from the model registry. It collects every artifact's
 * expected SHA-256, drops the blank ones, and passes the rest to ProhibitedAssets.From.
 */
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Turns the digests pinned in the model registry into the assets a pull marks as prohibited.
/// </summary>
public static class BaseModelDigests
{
    /// <summary>
    /// The registry's pinned digests as a <see cref="ProhibitedAssets"/>; blank digests are skipped.
    /// </summary>
    public static ProhibitedAssets From(IModelRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        // An empty registry, or one holding only blank digests, gives ProhibitedAssets.From an
        // empty sequence.
        return ProhibitedAssets.From(
            registry.Artifacts.Select(artifact => artifact.ExpectedSha256)
                              .Where(digest => !string.IsNullOrWhiteSpace(digest)));
    }
}
