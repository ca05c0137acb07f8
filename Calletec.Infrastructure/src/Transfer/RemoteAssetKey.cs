/*
 * Where an asset is kept in a store: "<prefix>/<sha256>", so the same bytes always have the same
 * key and a key names nothing about the owner's files.
 */
using Calletec.Core.Plans;

namespace Calletec.Infrastructure.Transfer;

public static class RemoteAssetKey
{
    public static string For(string prefix, AssetReference asset)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        ArgumentNullException.ThrowIfNull(asset);
        return prefix.TrimEnd('/') + "/" + RequireSegment(asset.Sha256.ToLowerInvariant());
    }

    /// <summary>One path segment: refuses empty text, separators and dot segments.</summary>
    public static string RequireSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment) || segment is "." or ".."
            || segment.IndexOfAny(['/', '\\', ':']) >= 0 || segment.Any(char.IsControl))
        {
            throw new ArgumentException($"'{segment}' is not a single key segment.", nameof(segment));
        }

        return segment;
    }
}
