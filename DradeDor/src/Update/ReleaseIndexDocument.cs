/*
 * The signed release index's JSON shape (camelCase): the release version, the oldest version it
 * may replace, and one row per package file with its platform, type (full, delta or setup),
 * version and SHA-256.
 */
namespace DradeDor.Update;

/// <summary>The release index as signed.</summary>
internal sealed class ReleaseIndexDocument
{
    public string? Version { get; set; }

    public string? MinimumVersion { get; set; }

    public List<ReleaseIndexPackageDocument>? Packages { get; set; }
}

/// <summary>One package row of the index.</summary>
internal sealed class ReleaseIndexPackageDocument
{
    public string? File { get; set; }

    public string? Platform { get; set; }

    public string? Type { get; set; }

    public string? Version { get; set; }

    public string? Sha256 { get; set; }
}
