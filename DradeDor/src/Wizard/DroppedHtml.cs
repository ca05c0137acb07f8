/*
 * Pulls one picture address out of dropped HTML. Read takes raw bytes from the transfer. Parse
 * splits off an optional clipboard header to learn the source page and the fragment's byte range,
 * then decodes the fragment. The first img tag's attributes are walked, and the best srcset
 * candidate is preferred over src. The chosen address is resolved against the page and kept only
 * if it is http or https.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace DradeDor.Wizard;

/// <summary>
/// What a drop of HTML carries: the address to fetch, and the address of
/// the page it came from.
/// </summary>
/// <param name="Image">
/// <c>src</c>, or the largest candidate of <c>srcset</c>, resolved against
/// <paramref name="Page"/>; <see langword="null"/> when the fragment names
/// no image that resolves to an address a browser can fetch.
/// </param>
/// <param name="Page">
/// <c>SourceURL</c> when it resolves to a fetchable address: it is what lets
/// a relative <paramref name="Image"/> be resolved before it is fetched.
/// </param>
internal sealed record DroppedHtmlPayload(Uri? Image, Uri? Page);

/// <summary>
/// Reads a drop of HTML. A drop of a web page with no image in it gives
/// a payload whose <see cref="DroppedHtmlPayload.Image"/> is
/// <see langword="null"/>.
/// </summary>
internal static class DroppedHtml
{
    /// <summary>Windows clipboard name for HTML.</summary>
    public const string ClipboardFormatName = "HTML Format";

    /// <summary>MIME name for HTML.</summary>
    public const string MimeFormatName = "text/html";

    // Where the header's fields sit — the first few lines. Bounds the decode
    // to the header rather than the whole payload.
    private const int HeaderCeiling = 2048;

    /// <summary>
    /// The payload a transfer carries, <see langword="null"/> when it
    /// carries no HTML at all.
    /// </summary>
    /// <remarks>
    /// The Windows clipboard name is tried first, then the MIME name.
    /// </remarks>
    public static DroppedHtmlPayload? Read(Avalonia.Input.IDataTransfer transfer)
    {
        ArgumentNullException.ThrowIfNull(transfer);

        // Both formats are fetched as raw bytes, so the header's byte offsets can be applied
        // before any text decoding.
        var payload = transfer.TryGetValue(Avalonia.Input.DataFormat.CreateBytesPlatformFormat(ClipboardFormatName))
            ?? transfer.TryGetValue(Avalonia.Input.DataFormat.CreateBytesPlatformFormat(MimeFormatName));
        return payload is { Length: > 0 } ? Parse(payload) : null;
    }

    /// <summary>
    /// The payload of an HTML clipboard entry.
    /// </summary>
    /// <remarks>
    /// A header before the markup governs through its own byte offsets,
    /// counted in UTF-8 octets. A plain HTML entry carries no such header,
    /// and still parses in full.
    /// </remarks>
    public static DroppedHtmlPayload? Parse(ReadOnlySpan<byte> payload)
    {
        Uri? page = null;
        // The fragment is cut clear of the header when its offsets are valid.
        var html = payload;
        // Whatever precedes the first '<' is the header; at index 0 or with no '<' at all the
        // whole payload is treated as markup, and with no '<' no image is found.
        var start = payload.IndexOf((byte)'<');
        if (start > 0)
        {
            var header = Encoding.UTF8.GetString(payload[..Math.Min(start, HeaderCeiling)]);
            // A source page that is not http or https is dropped, and relative image addresses
            // then fail to resolve.
            if (Field(header, "SourceURL:") is { Length: > 0 } source
                && Uri.TryCreate(source, UriKind.Absolute, out var url) && Fetchable(url))
            {
                page = url;
            }
            // Offsets count bytes of the whole payload, header included, and apply only when both
            // parse and mark a non-empty range inside it: StartFragment 150 and EndFragment 400 in
            // a 500-byte payload keep bytes 150 to 399, while EndFragment 600 keeps everything.
            if (Offset(header, "StartFragment:") is { } from
                && Offset(header, "EndFragment:") is { } to
                && from >= 0 && to > from && to <= payload.Length)
            {
                html = payload[from..to];
            }
        }
        // The cut must come before decoding, because the offsets count UTF-8 bytes, not
        // characters.
        return Read(Encoding.UTF8.GetString(html), page);
    }

    /// <summary>
    /// When srcset is missing or yields no candidate, src is used instead; the page is returned
    /// even when no image is found.
    /// </summary>
    private static DroppedHtmlPayload Read(string html, Uri? page) =>
        FirstImage(html) is { } image
            ? new DroppedHtmlPayload(Resolve(Largest(image.SrcSet) ?? image.Src, page), page)
            : new DroppedHtmlPayload(Image: null, page);

    /// <summary>
    /// An address as the picker would fetch it, or <see langword="null"/>
    /// for one it could not: a relative address with no page to resolve
    /// it against, or an address no browser can fetch.
    /// </summary>
    private static Uri? Resolve(string? address, Uri? page)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }
        // Attribute values still carry HTML entities, so "&amp;" in a query string becomes "&"
        // before the address is built.
        var decoded = WebUtility.HtmlDecode(address).Trim();
        var resolved = page is not null
            ? Uri.TryCreate(page, decoded, out var joined) ? joined : null
            : Uri.TryCreate(decoded, UriKind.Absolute, out var absolute) ? absolute : null;
        return resolved is not null && Fetchable(resolved) ? resolved : null;
    }

    private static bool Fetchable(Uri address) =>
        address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps;

    private static string? Field(string header, string name)
    {
        // The first case-insensitive match anywhere in the header wins, and its value runs to the
        // end of that line.
        var start = header.IndexOf(name, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }
        var value = start + name.Length;
        var end = header.IndexOfAny(['\r', '\n'], value);
        return (end < 0 ? header[value..] : header[value..end]).Trim();
    }

    /// <summary>
    /// A missing or non-numeric field gives null, which leaves the fragment cut to fall back on the
    /// whole payload.
    /// </summary>
    private static int? Offset(string header, string name) =>
        Field(header, name) is { } value && int.TryParse(value, CultureInfo.InvariantCulture, out var offset) ? offset : null;

    /// <summary>
    /// The first <see langword="img"/> element's attributes, in a single walk
    /// over the markup. The element only counts when the name breaks at a
    /// boundary (whitespace, <b>/</b> or <b>&gt;</b>), which keeps
    /// <c>&lt;image&gt;</c> and <c>&lt;imgmap&gt;</c> apart; attributes
    /// outside the element are never read.
    /// </summary>
    private static ImageTag? FirstImage(string html)
    {
        var search = 0;
        while ((search = html.IndexOf("<img", search, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            // Four is the length of "<img"; the character after it decides whether this is the
            // element or a longer name.
            var start = search + 4;
            if (start >= html.Length || char.IsWhiteSpace(html[start]) || html[start] is '/' or '>')
            {
                return Attributes(html, start);
            }
            // The search resumes past a rejected match, so "<imgmap><img src=a>" still finds the
            // second tag.
            search = start;
        }
        return null;
    }

    /// <summary>
    /// Walks name=value pairs from just after the tag name until a '&gt;' outside any quoted value,
    /// keeping the first src and the first srcset seen.
    /// </summary>
    private static ImageTag Attributes(string html, int from)
    {
        string? src = null;
        string? srcSet = null;
        var at = from;
        while (at < html.Length && html[at] != '>')
        {
            while (at < html.Length && (char.IsWhiteSpace(html[at]) || html[at] == '/')) at++;
            var nameStart = at;
            while (at < html.Length && html[at] != '=' && html[at] != '>' && !char.IsWhiteSpace(html[at])) at++;
            if (at == nameStart)
            {
                break;
            }
            var name = html.AsSpan(nameStart, at - nameStart);
            while (at < html.Length && char.IsWhiteSpace(html[at])) at++;
            // A name with no '=' is a bare attribute such as "hidden", so the walk moves on to the
            // next name.
            if (at >= html.Length || html[at] != '=')
            {
                continue;
            }
            at++;
            while (at < html.Length && char.IsWhiteSpace(html[at])) at++;
            string? value;
            if (at < html.Length && html[at] is '"' or '\'')
            {
                // A quoted value may hold spaces and '>'; without a closing quote it runs to the
                // end of the markup.
                var quote = html[at++];
                var end = at;
                while (end < html.Length && html[end] != quote) end++;
                value = html[at..Math.Min(end, html.Length)];
                at = end < html.Length ? end + 1 : end;
            }
            else
            {
                // An unquoted value stops at whitespace or '>', leaving the '>' for the outer loop
                // to end on.
                var end = at;
                while (end < html.Length && html[end] != '>' && !char.IsWhiteSpace(html[end])) end++;
                value = html[at..end];
                at = end;
            }
            if (name.Equals("src", StringComparison.OrdinalIgnoreCase))
            {
                src ??= value;
            }
            else if (name.Equals("srcset", StringComparison.OrdinalIgnoreCase))
            {
                srcSet ??= value;
            }
        }
        return new ImageTag(src, srcSet);
    }

    private static string? Largest(string? srcset)
    {
        if (string.IsNullOrWhiteSpace(srcset))
        {
            return null;
        }
        var candidates = srcset.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (candidates.Length == 0)
        {
            return null;
        }
        string? bestUrl = null;
        // Starts below any scale Scale can return, so the first readable candidate is always
        // taken.
        var main = double.NegativeInfinity;
        foreach (var candidate in candidates)
        {
            var split = candidate.AsSpan().IndexOfAny([' ', '\t', '\n', '\r']);
            if (split < 0)
            {
                // A bare address with no descriptor only stands on its own.
                if (candidates.Length != 1)
                {
                    return null;
                }
                return candidate;
            }
            // A candidate whose descriptor cannot be read voids the set.
            if (Scale(candidate.AsSpan(split).Trim().ToString()) is not { } scale)
            {
                return null;
            }
            // The strict comparison keeps the earlier candidate on a tie: "a.png 1x, b.png 2x,
            // c.png 2x" gives b.png, and "s.png 480w, l.png 1080w" gives l.png.
            if (scale > main)
            {
                main = scale;
                // The address is the text before the first whitespace; because the candidate was
                // trimmed, it is never empty.
                bestUrl = candidate[..split];
            }
        }
        return bestUrl;
    }

    // A width (w) or density (x) descriptor: a positive decimal number
    // followed by its unit letter.
    private static double? Scale(string descriptor) => descriptor.Length < 2
        ? null
        : double.TryParse(descriptor.AsSpan(0, descriptor.Length - 1), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var scale) && scale > 0 && descriptor[^1] is 'W' or 'w' or 'X' or 'x'
            ? scale : null;

    /// <summary>
    /// What the parse keeps of a tag: the two address attributes.
    /// </summary>
    private readonly record struct ImageTag(string? Src, string? SrcSet);
}
