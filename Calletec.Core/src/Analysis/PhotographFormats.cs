/*
 * Decides whether a file can be used as a reference photograph, in two independent ways.
 * IsAccepted looks only at the path's extension, checked case-insensitively against a fixed set.
 * Sniff reads the leading bytes and returns the extension the content really has, or null. Neither
 * check calls the other, so a file can pass one and fail the other. MediaTypes maps each incoming
 * media type to the extension the file is saved under, and HEIC and HEIF both save as .heic.
 */
using System.Collections.Frozen;
using System.IO;

namespace Calletec.Core.Analysis;

/// <summary>
/// A media type a browser sends for a photograph, the extension it's saved under, and whether it
/// is advertised when people are told to choose their own photographs.
/// </summary>
/// <param name="Everyday">
/// False for formats that are accepted but not advertised -- HEIC/HEIF, tiff and bmp.
/// </param>
public readonly record struct PhotographMediaType(string MediaType, string Extension, bool Everyday);

/// <summary>
/// The photograph formats the workflow accepts as reference input.
/// </summary>
/// <remarks>
/// An extension allow-list checked case-insensitively, a magic-byte sniff for a file whose claimed
/// extension is wrong, and the list of media types a photograph can arrive as. MPO stereo variants
/// are accepted here.
/// </remarks>
public static class PhotographFormats
{
    /// <summary>
    /// Each entry keeps its leading dot because Path.GetExtension returns the dot, and
    /// OrdinalIgnoreCase lets ".JPG" or ".Jpeg" through. Sniff has no .mpo result, so the extension
    /// is the only way a file counts as MPO.
    /// </summary>
    public static IReadOnlySet<string> Accepted { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".bmp", ".tif", ".tiff",
        // Stereo JPEG variants.
        ".mpo"
    };

    /// <summary>
    /// Whether a path names a photograph the workflow can read. Extension only.
    /// </summary>
    public static bool IsAccepted(string path) => Accepted.Contains(Path.GetExtension(path));

    /// <summary>
    /// What the file is, by its leading bytes, for a file whose claimed extension is wrong.
    /// HEIF is judged by the ftyp brand so that an MP4 is not taken for a photograph; WebP's
    /// "RIFF" is shared with WAV and AVI so the form type is checked. Null when the bytes are
    /// none of these.
    /// </summary>
    public static string? Sniff(ReadOnlySpan<byte> photograph)
    {
        // The checks run in order and the first match wins. Each one is guarded by Starts or by an
        // explicit length test, so a short or empty span falls through to null and never throws on
        // a slice.
        if (Starts(photograph, [0xFF, 0xD8, 0xFF]))
        {
            return ".jpg";
        }
        if (Starts(photograph, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
        {
            return ".png";
        }
        // "RIFF" alone would also match WAV and AVI, so bytes 8 to 11 must read "WEBP". The length
        // test comes before the slice because slicing [8..12] on a shorter span throws.
        if (Starts(photograph, "RIFF"u8) && photograph.Length >= 12 &&
            photograph[8..12].SequenceEqual("WEBP"u8))
        {
            return ".webp";
        }
        // Both TIFF byte orders are checked: "II" then 42 little-endian, or "MM" then 42
        // big-endian.
        if (Starts(photograph, [0x49, 0x49, 0x2A, 0x00]) || Starts(photograph, [0x4D, 0x4D, 0x00, 0x2A]))
        {
            return ".tif";
        }
        // "BM" alone is only two bytes. Also requiring 14 bytes, the size of a bitmap file header,
        // keeps anything shorter than that header from being taken for a bitmap.
        if (Starts(photograph, "BM"u8) && photograph.Length >= 14)
        {
            return ".bmp";
        }
        // This is an ISO base media box, with "ftyp" at bytes 4 to 7 and the major brand at 8 to
        // 11. A brand outside the list below, such as an MP4's, leaves this block and returns
        // null.
        if (photograph.Length >= 12 && photograph[4..8].SequenceEqual("ftyp"u8))
        {
            ReadOnlySpan<byte> brand = photograph[8..12];
            if (brand.SequenceEqual("heic"u8) || brand.SequenceEqual("heix"u8) ||
                brand.SequenceEqual("heim"u8) || brand.SequenceEqual("heis"u8) ||
                brand.SequenceEqual("hevc"u8) || brand.SequenceEqual("hevx"u8) ||
                brand.SequenceEqual("mif1"u8) || brand.SequenceEqual("msf1"u8))
            {
                // Every listed HEIF brand maps to .heic and never to .heif, which matches
                // MediaTypes saving both types under .heic.
                return ".heic";
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the leading bytes are this signature.
    /// </summary>
    private static bool Starts(ReadOnlySpan<byte> photograph, ReadOnlySpan<byte> signature) =>
        photograph.Length >= signature.Length && photograph[..signature.Length].SequenceEqual(signature);

    /// <summary>
    /// The media types a photograph can arrive as, and the extension each is saved under.
    ///
    /// Ordered so the first media type wins for an extension offered under several: WebP, JPEG
    /// and PNG are what everyone has, and the rest are what is left.
    ///
    /// HEIC/HEIF, Tiff and Bmp are <c>Everyday = false</c>: accepted as input for those who have
    /// them, but never advertised.
    /// </summary>
    public static IReadOnlyList<PhotographMediaType> MediaTypes { get; } =
    [
        new("image/webp", ".webp", true),
        new("image/jpeg", ".jpg", true),
        new("image/png", ".png", true),
        new("image/heic", ".heic", false),
        new("image/heif", ".heic", false),
        new("image/tiff", ".tif", false),
        new("image/bmp", ".bmp", false),
    ];
}
