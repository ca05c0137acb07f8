/*
 * Describes one downloadable release in the verifier's own terms. It converts a Velopack asset by
 * copying its file name, version text and SHA256, and it folds the asset's type down to full or
 * delta.
 */
using Velopack;

namespace DradeDor.Update;

/// <summary>
/// The kind an asset can be: a release in whole, or a delta from a base.
/// </summary>
internal enum ReleaseIndexAssetType
{
    /// <summary>A complete installer.</summary>
    Full = 0,

    /// <summary>The difference from a base, which is not an install on its own.</summary>
    Delta = 1,
}

/// <summary>
/// One release, in whole or as a delta: its file name, kind, version and digest.
/// </summary>
internal readonly record struct ReleaseIndexAsset(
    string FileName, ReleaseIndexAssetType Type, string? Version, string Sha256)
{
    /// <summary>
    /// The asset a Velopack manifest carries, classified by its <c>Type</c>.
    /// </summary>
    /// <param name="asset">The manifest's asset.</param>
    public static ReleaseIndexAsset From(VelopackAsset asset)
    {
        // A null asset throws rather than producing an empty entry; an asset whose Version is null
        // maps to a null version string.
        ArgumentNullException.ThrowIfNull(asset);

        // Anything that is not a delta counts as a full release.
        return new ReleaseIndexAsset(
            asset.FileName,
            asset.Type == VelopackAssetType.Delta ? ReleaseIndexAssetType.Delta : ReleaseIndexAssetType.Full,
            asset.Version?.ToString(),
            asset.SHA256);
    }
}
