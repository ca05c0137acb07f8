/*
 * Reads dropped text as one address: the first line that is neither blank nor a comment is parsed
 * as an absolute URI. Two readers filter that one result. One keeps only http and https addresses.
 * The other keeps only file addresses that have no host and whose local path does not open by
 * naming a host. A later line is never consulted, even when the first real line is rejected.
 */
namespace DradeDor.Wizard;

/// <summary>
/// Reads a drop of text as one address: either one a browser can fetch or
/// a local file.
/// </summary>
internal static class DroppedAddress
{
    /// <summary>
    /// The address to open, when the dropped text is one a browser can
    /// fetch, otherwise <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// Comment lines (<c>#</c> at the start of a line) are skipped. A path
    /// written from the root (<c>/Pictures/x.png</c>) is not an address.
    /// </remarks>
    public static Uri? Fetchable(string? text) =>
        Read(text) is { } uri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;

    /// <summary>
    /// The file behind a <c>file://</c> address, or <see langword="null"/>
    /// when the text names no local file.
    /// </summary>
    /// <remarks>
    /// <see cref="Uri.TryCreate(string, UriKind, out Uri)"/> with an absolute
    /// kind vouches for the scheme and nothing else. An address with a host,
    /// a UNC path, or a path that names a host is not a local file.
    /// </remarks>
    public static string? LocalPath(string? text) =>
        Read(text) is { IsFile: true, IsUnc: false, Host.Length: 0 } uri
        && uri.LocalPath is { Length: > 0 } path && !NamesAHost(path) ? path : null;

    /// <summary>
    /// Uses the rule of the running platform, while the overload below takes the platform as an
    /// argument; for example "//srv/x" names a host everywhere, but "\\srv\x" and "\\?\C:\x" do so
    /// only when windows is true.
    /// </summary>
    internal static bool NamesAHost(string path) => NamesAHost(path, OperatingSystem.IsWindows());

    /// <summary>
    /// Whether <paramref name="path"/> names a host before any file. The
    /// forward slash counts as a separator everywhere; Windows also takes
    /// the backslash and its <c>\\?\</c> namespace.
    /// </summary>
    internal static bool NamesAHost(string path, bool windows) =>
        path.Length >= 2 && IsSeparator(path[0], windows)
        && (IsSeparator(path[1], windows) || windows && path[1] == '?');

    private static bool IsSeparator(char character, bool windows) =>
        character == '/' || windows && character == '\\';

    private static Uri? Read(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // One drop is one address: the first line that is not a comment
        // decides, and comment lines above it are skipped.
        foreach (var line in text.Split([ '\r', '\n' ], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith('#'))
            {
                continue;
            }
            // A line starting with '/' is refused before parsing, so a rooted path never comes
            // back as an address; a line that does not parse as absolute also gives null.
            return line.StartsWith('/') || !Uri.TryCreate(line, UriKind.Absolute, out var uri) ? null : uri;
        }
        // Reached only when every line is a comment.
        return null;
    }
}
