/*
 * Builds the per-platform index and signature names and URLs that the publishing side and the
 * fetching side share, and maps a file name from the index to a path inside the local package
 * folder. Names go through Platform, which admits only win and linux. URLs go through Combine,
 * which joins the feed folder and the name with exactly one slash.
 */
namespace DradeDor.Update;

/// <summary>
/// Where the index and its signature live, on the release host and in the local feed.
/// One side publishes them and the other fetches them, so the file names are shared here.
/// </summary>
internal static class ReleaseIndexPaths
{
    /// <summary>The index's file name in the feed.</summary>
    public const string IndexFileName = "calletec-release-index.json";

    /// <summary>Its signature, one step past the index's name.</summary>
    public const string SignatureFileName = IndexFileName + ".sig";

    /// <summary>
    /// The most a signature download may be: the signature is 64 bytes, base64 or not.
    /// </summary>
    public const int MaxSignatureBytes = 1024;

    /// <summary>The index's file name for <paramref name="platform"/>.</summary>
    /// <param name="platform">win or linux.</param>
    public static string IndexFileNameFor(string platform) => $"calletec-release-index.{Platform(platform)}.json";

    /// <summary>Its signature's, one step past the index's.</summary>
    public static string SignatureFileNameFor(string platform) => IndexFileNameFor(platform) + ".sig";

    /// <summary>The index's URL on the feed at <paramref name="feedUrl"/> (a folder, by contract).</summary>
    /// <param name="feedUrl">The feed folder.</param>
    /// <param name="platform">win or linux.</param>
    public static string IndexUrl(string feedUrl, string platform) => Combine(feedUrl, IndexFileNameFor(platform));

    /// <summary>The signature's URL, likewise.</summary>
    /// <param name="feedUrl">The feed folder.</param>
    /// <param name="platform">win or linux.</param>
    public static string SignatureUrl(string feedUrl, string platform) => Combine(feedUrl, SignatureFileNameFor(platform));

    /// <summary>
    /// A file in the local feed folder, by its plain name. Null when the name is not a plain file
    /// name, so a name off the wire cannot point outside the folder.
    /// </summary>
    public static string? PackageFile(string packagesDir, string fileName)
    {
        // Empty or whitespace-only input on either side gives null rather than the folder itself.
        if (string.IsNullOrWhiteSpace(packagesDir) || string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // Any separator, any "..", or a rooted name is refused. The ".." test matches a substring,
        // so a name such as "app..nupkg" is refused too.
        if (fileName.Contains('/', StringComparison.Ordinal)
            || fileName.Contains('\\', StringComparison.Ordinal)
            || fileName.Contains("..", StringComparison.Ordinal)
            || Path.IsPathRooted(fileName))
        {
            return null;
        }

        return Path.Combine(packagesDir, fileName);
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Win" or "osx" throws, so a bad platform fails as soon
    /// as a name is built.
    /// </summary>
    private static string Platform(string platform)
        => platform is "win" or "linux"
            ? platform
            : throw new ArgumentOutOfRangeException(nameof(platform), platform, "A release index is win or linux.");

    private static string Combine(string feedUrl, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feedUrl);
        // Trailing slashes are trimmed before one is added, so "feed/" and "feed//" both give
        // "feed/calletec-release-index.win.json" for win.
        return feedUrl.TrimEnd('/') + "/" + name;
    }
}
