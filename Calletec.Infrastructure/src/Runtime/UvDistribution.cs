using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Runtime;

/// <summary>The uv release Calletec downloads and verifies for one platform, published as a .tar.gz for linux and a .zip for windows.</summary>
/// <param name="Version">uv's own version string, without the leading 'v' its release tags carry.</param>
/// <param name="Rid">The release's own name for the platform.</param>
/// <param name="Url">Where the release is downloaded from.</param>
/// <param name="Length">The archive's length in bytes as published.</param>
/// <param name="Sha256">The archive's SHA-256, as published.</param>
/// <param name="ArchiveEntry">The executable's file name inside the archive.</param>
/// <param name="IsZip">Whether the archive is a .zip rather than a .tar.gz.</param>
public sealed record UvDistribution(
    string Version,
    string Rid,
    Uri Url,
    long Length,
    string Sha256,
    string ArchiveEntry,
    bool IsZip)
{
    /// <summary>The record <see cref="IVerifiedDownloader"/> checks the archive against, carrying uv's own published SHA-256 the same as a model does.</summary>
    public ModelArtifactDescriptor ToArtifact() => new()
    {
        Id = "uv",
        FileName = ArchiveFileName,
        Description = $"uv {Version}, the package installer every managed environment is built with.",
        Component = "backend",
        Required = true,
        ExpectedLength = Length,
        ExpectedSha256 = Sha256,
        Url = Url,
        Licence = "Apache-2.0 OR MIT",
    };

    /// <summary>The archive's own name.</summary>
    public string ArchiveFileName => IsZip ? $"uv-{Rid}.zip" : $"uv-{Rid}.tar.gz";
}
