/*
 * Takes what a camera records about where and when out of a finished photograph before it leaves
 * the machine or is handed out: in a JPEG the APP1 segments (Exif and XMP) and comments, in a PNG
 * the eXIf, text and time chunks. Only JPEG and PNG can be cleaned; any other format is reported
 * as one that cannot be checked, and its bytes are never taken for clean.
 */
namespace Calletec.Infrastructure.Transport;

/// <summary>Checks for and removes camera metadata in JPEG and PNG photographs.</summary>
public static class PhotographLocationStripper
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private static readonly HashSet<string> PngMetadataChunks = new(StringComparer.Ordinal)
    {
        "eXIf", "tEXt", "iTXt", "zTXt", "tIME",
    };

    /// <summary>Whether this photograph's format is one the stripper can clean.</summary>
    public static bool CleansPhotograph(ReadOnlySpan<byte> photograph) => IsJpeg(photograph) || IsPng(photograph);

    /// <summary>Whether the photograph already carries no camera metadata.</summary>
    public static bool IsAlreadyClean(ReadOnlySpan<byte> photograph) => CheckForMetadata(photograph) == PhotographMetadataCheck.Clean;

    /// <summary>What the camera recorded in the photograph.</summary>
    public static PhotographMetadataCheck CheckForMetadata(ReadOnlySpan<byte> photograph)
    {
        if (IsJpeg(photograph))
        {
            return JpegSegments(photograph, out var segments)
                ? segments.Exists(IsJpegMetadata) ? PhotographMetadataCheck.CarriesMetadata : PhotographMetadataCheck.Clean
                : PhotographMetadataCheck.CannotBeChecked;
        }
        if (IsPng(photograph))
        {
            return PngChunks(photograph, out var chunks)
                ? chunks.Any(chunk => PngMetadataChunks.Contains(chunk.Type)) ? PhotographMetadataCheck.CarriesMetadata : PhotographMetadataCheck.Clean
                : PhotographMetadataCheck.CannotBeChecked;
        }
        return PhotographMetadataCheck.CannotBeChecked;
    }

    /// <summary>The photograph without its camera metadata.</summary>
    /// <exception cref="InvalidOperationException">The format is not one the stripper can clean, or the file is damaged.</exception>
    public static byte[] Strip(ReadOnlySpan<byte> photograph)
    {
        using var clean = new MemoryStream(photograph.Length);
        if (IsJpeg(photograph) && JpegSegments(photograph, out var segments))
        {
            clean.Write(photograph[..2]);
            foreach (var segment in segments)
            {
                if (!IsJpegMetadata(segment))
                {
                    clean.Write(photograph.Slice(segment.Start, segment.Length));
                }
            }
            clean.Write(photograph[segments[^1].End..]);
            return clean.ToArray();
        }
        if (IsPng(photograph) && PngChunks(photograph, out var chunks))
        {
            clean.Write(PngSignature);
            foreach (var chunk in chunks.Where(chunk => !PngMetadataChunks.Contains(chunk.Type)))
            {
                clean.Write(photograph.Slice(chunk.Start, chunk.Length));
            }
            return clean.ToArray();
        }
        throw new InvalidOperationException("This photograph is in a format Calletec cannot remove location data from.");
    }

    private readonly record struct Span(int Start, int Length, byte Marker, string Type)
    {
        public int End => Start + Length;
    }

    private static bool IsJpeg(ReadOnlySpan<byte> bytes) => bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    private static bool IsPng(ReadOnlySpan<byte> bytes) => bytes.Length > PngSignature.Length && bytes[..PngSignature.Length].SequenceEqual(PngSignature);

    /// <summary>APP1 (Exif, XMP), APP13 (IPTC) and comments carry what the camera recorded.</summary>
    private static bool IsJpegMetadata(Span segment) => segment.Marker is 0xE1 or 0xED or 0xFE;

    /// <summary>The segments before the image data; false when the file is damaged.</summary>
    private static bool JpegSegments(ReadOnlySpan<byte> bytes, out List<Span> segments)
    {
        segments = [];
        int at = 2;
        while (at + 4 <= bytes.Length)
        {
            if (bytes[at] != 0xFF)
            {
                return false;
            }
            byte marker = bytes[at + 1];
            int length = (bytes[at + 2] << 8) | bytes[at + 3];
            if (length < 2 || at + 2 + length > bytes.Length)
            {
                return false;
            }
            segments.Add(new Span(at, 2 + length, marker, string.Empty));
            at += 2 + length;
            // The scan data follows the start-of-scan header and is kept as it is.
            if (marker == 0xDA)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Every chunk of the PNG; false when the file is damaged.</summary>
    private static bool PngChunks(ReadOnlySpan<byte> bytes, out List<Span> chunks)
    {
        chunks = [];
        int at = PngSignature.Length;
        while (at + 12 <= bytes.Length)
        {
            long length = ((long)bytes[at] << 24) | ((long)bytes[at + 1] << 16) | ((long)bytes[at + 2] << 8) | bytes[at + 3];
            if (at + 12 + length > bytes.Length)
            {
                return false;
            }
            var type = System.Text.Encoding.ASCII.GetString(bytes.Slice(at + 4, 4));
            chunks.Add(new Span(at, (int)(12 + length), 0, type));
            at += (int)(12 + length);
            if (type == "IEND")
            {
                return true;
            }
        }
        return false;
    }
}
