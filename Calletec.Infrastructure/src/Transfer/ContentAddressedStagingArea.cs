/*
 * Maps each asset to a local path named after its SHA-256 digest. A lock-guarded table lets
 * callers register an explicit path that overrides the digest-named default.
 */
using Calletec.Core.Plans;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Lays each staged asset out by its SHA-256, so two assets sharing a digest share a file.
/// </summary>
/// <remarks>
/// <para>
/// A bare digest as a file name says nothing about what a file is. <see cref="Register"/> lets a
/// caller that knows better name the path an asset is kept under.
/// </para>
/// </remarks>
public sealed class ContentAddressedStagingArea : IAssetStagingArea
{
    private readonly string _root;
    private readonly string _extension;
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by the digest string compared ordinally, so two digests differing only in case are
    /// separate entries. A second Register for the same digest replaces the first.
    /// </summary>
    private readonly Dictionary<string, string> _registered = new(StringComparer.Ordinal);

    /// <param name="root">The directory every unregistered asset is filed under.</param>
    /// <param name="extension">
    /// Appended to the digest to name a file. A path given through <see cref="Register"/>
    /// is used as it stands instead.
    /// </param>
    public ContentAddressedStagingArea(string root, string extension = ".bin")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(extension);
        _root = root;
        _extension = extension;
    }

    /// <summary>The directory this area files under.</summary>
    public string Root => _root;

    /// <inheritdoc />
    public void Register(AssetReference asset, string path)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using (_gate.EnterScope())
        {
            _registered[asset.Sha256] = path;
        }
    }

    /// <inheritdoc />
    public string LocalPathFor(AssetReference asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        using (_gate.EnterScope())
        {
            // A registered path is returned exactly as it was given, not joined to the root.
            if (_registered.TryGetValue(asset.Sha256, out var registered))
                return registered;
        }

        // Otherwise the default applies: the root joined with the digest plus the extension, so
        // digest abc with .bin gives root/abc.bin.
        return Path.Combine(_root, asset.Sha256 + _extension);
    }
}
