/*
 * Maps the running platform to a pinned uv release record. The download address is built from the
 * release base and the version, while the published length and SHA-256 are fixed per platform.
 */
using System.Runtime.InteropServices;

namespace Calletec.Infrastructure.Runtime;

/// <summary>
/// The pinned uv build Calletec downloads and verifies for each platform.
/// </summary>
/// <remarks>
/// Only windows-x64 and linux-x64 have a build pinned here; anywhere else no pinned build is
/// returned.
/// </remarks>
public static class UvDistributions
{
    /// <summary>
    /// The uv release this build of Calletec pins, named from one place.
    /// </summary>
    public const string PinnedVersion = "0.9.7";

    /// <summary>
    /// Each download address is this base, then the version, then a slash and the archive name.
    /// </summary>
    private const string ReleaseBase = "https://github.com/astral-sh/uv/releases/download/";

    /// <summary>The pinned build for the platform this process is running on, or <see langword="null"/> where none is pinned.</summary>
    public static UvDistribution? ForCurrentPlatform(string version = PinnedVersion)
    {
        // A blank version throws even on a platform with no pinned build.
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        // Architecture is checked first, so Windows or Linux on arm64 also returns null.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            return null;

        // Any version given reaches the address, but the length and SHA-256 stay those written
        // into Windows and Linux.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Windows(version);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return Linux(version);

        // Any other operating system, macOS included, has no pinned build.
        return null;
    }

    /// <summary>uv's pinned windows-x64 build.</summary>
    public static UvDistribution Windows(string version = PinnedVersion) => new(
        Version: version,
        Rid: "x86_64-pc-windows-msvc",
        Url: new Uri($"{ReleaseBase}{version}/uv-x86_64-pc-windows-msvc.zip"),
        Length: 20_800_451,
        Sha256: "5d250c32d3604e28dbe18dc65c668ff628c53e00dde2c642576e831e4a60da64",
        ArchiveEntry: "uv.exe",
        IsZip: true);

    /// <summary>uv's pinned linux-x64 build.</summary>
    public static UvDistribution Linux(string version = PinnedVersion) => new(
        Version: version,
        Rid: "x86_64-unknown-linux-gnu",
        Url: new Uri($"{ReleaseBase}{version}/uv-x86_64-unknown-linux-gnu.tar.gz"),
        Length: 21_420_448,
        Sha256: "b26fcc8dfa1c39b5a5613445af3be3eefda45d9a39359bee271eafe34913583e",
        ArchiveEntry: "uv",
        IsZip: false);
}
