/*
 * Decides whether a photograph's first bytes belong to a container that Avalonia cannot draw but
 * the photograph library reads, and hands back a stream that can still be decoded. The byte-level
 * check and the analysis-name check both map onto the same two display names. The stream sniff
 * reads a fixed-size header, asks the shared sniffer about it, and only rebuilds a decodable
 * stream when the answer is "drawable or unknown".
 */
using Calletec.Core.Analysis;

namespace DradeDor.Wizard.FolderBrowsing;

/// <summary>
/// Sniffs whether a source can be drawn: Avalonia decodes a fixed set of formats, which is not the
/// library's (HEIC, TIFF) — those are analysed and sanitised but not drawn. The judgement leans on
/// <see cref="PhotographFormats.Sniff"/>, the shared container sniffer.
/// </summary>
public static class InAppDecoder
{
    /// <summary>The bytes a container sniff looks at.</summary>
    internal const int HeaderLength = 16;

    /// <summary>The format's display name when <paramref name="header"/> is one Avalonia cannot draw
    /// but the library reads; otherwise <c>null</c> — a <c>null</c> return means <i>decodable or
    /// unrecognised</i>, so the decoder stays the judge of a source with a lying extension.</summary>
    public static string FormatItCannotRead(ReadOnlySpan<byte> header) => PhotographFormats.Sniff(header) switch
    {
        ".heic" => "HEIC",
        ".tif" => "TIFF",
        _ => null,
    };

    /// <summary>The display name for a container the pipeline's analysis reported, or <c>null</c>
    /// when the analysed format is one Avalonia can draw (or none was given).</summary>
    public static string FormatInAnalysis(string analysedFormat) => analysedFormat?.Trim().ToUpperInvariant() switch
    {
        "HEIF" or "HEIC" => "HEIC",
        "TIFF" or "TIF" => "TIFF",
        _ => null,
    };

    /// <summary>Reads the header off <paramref name="stream"/> and names the format Avalonia cannot
    /// draw, or <c>null</c>. <paramref name="decodeFrom"/> is the stream to decode from: the same
    /// stream rewound when it can seek, otherwise a buffer holding the header and the rest.</summary>
    internal static string? Sniff(Stream stream, out Stream decodeFrom)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[HeaderLength];
        // A source shorter than the header returns fewer bytes instead of throwing, so `read` can
        // be anything from zero to HeaderLength.
        var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        decodeFrom = stream;
        // Only the bytes actually read are sniffed, so a short file is judged on what it has.
        var format = FormatItCannotRead(header.AsSpan(0, read));
        if (format is not null)
        {
            // A recognised undrawable format returns before any rewind, so `decodeFrom` is the
            // original stream left past its header.
            return format;
        }

        if (stream.CanSeek)
        {
            // Rewinding lets the decoder see the header bytes the sniff consumed.
            stream.Position = 0;
        }
        else
        {
            // A stream that cannot seek cannot give back its header, so the header and the
            // remainder are copied into memory and the buffer is decoded instead.
            var buffered = new MemoryStream();
            buffered.Write(header, 0, read);
            stream.CopyTo(buffered);
            buffered.Position = 0;
            decodeFrom = buffered;
        }

        return null;
    }
}
