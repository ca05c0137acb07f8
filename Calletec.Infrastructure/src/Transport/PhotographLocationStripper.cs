/*
 * Takes what the camera recorded out of a photograph before it leaves the computer: in a JPEG the
 * EXIF and XMP segments (APP1) and the IPTC segment (APP13), in a PNG the eXIf, text and time
 * chunks. The picture data is copied byte for byte. A file that is neither a JPEG nor a PNG, or
 * that does not parse as one, cannot be checked and is never called clean.
 */
using System.Buffers.Binary;
using System.Text;

namespace Calletec.Infrastructure.Transport;

public static class PhotographLocationStripper
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private static readonly HashSet<string> PngMetadataChunks = new(StringComparer.Ordinal)
    {
        "eXIf", "tEXt", "zTXt", "iTXt", "tIME",
    };

    /// <summary>Whether the photograph is in a format this stripper can rewrite and parses as it.</summary>
    public static bool CleansPhotograph(byte[] photograph)
        => CheckForMetadata(photograph) is not PhotographMetadataCheck.CannotBeChecked;

    public static PhotographMetadataCheck CheckForMetadata(byte[] photograph)
    {
        ArgumentNullException.ThrowIfNull(photograph);
        if (IsJpeg(photograph))
        {
            var segments = JpegSegments(photograph);
            if (segments is null)
                return PhotographMetadataCheck.CannotBeChecked;
            return segments.Any(s => IsJpegMetadata(photograph, s))
                ? PhotographMetadataCheck.CarriesMetadata
                : PhotographMetadataCheck.Clean;
        }

        if (IsPng(photograph))
        {
            var chunks = PngChunks(photograph);
            if (chunks is null)
                return PhotographMetadataCheck.CannotBeChecked;
            return chunks.Any(c => PngMetadataChunks.Contains(c.Type))
                ? PhotographMetadataCheck.CarriesMetadata
                : PhotographMetadataCheck.Clean;
        }

        return PhotographMetadataCheck.CannotBeChecked;
    }

    /// <summary>The photograph without its recorded metadata.</summary>
    /// <exception cref="PhotographNotStrippableException">The file is not a JPEG or PNG that parses.</exception>
    public static byte[] Strip(byte[] photograph)
    {
        ArgumentNullException.ThrowIfNull(photograph);
        if (IsJpeg(photograph) && JpegSegments(photograph) is { } segments)
        {
            using var kept = new MemoryStream(photograph.Length);
            kept.Write(photograph, 0, 2);
            foreach (var segment in segments)
            {
                if (!IsJpegMetadata(photograph, segment))
                    kept.Write(photograph, segment.Start, segment.Length);
            }

            var scan = segments.Count == 0 ? 2 : segments[^1].Start + segments[^1].Length;
            kept.Write(photograph, scan, photograph.Length - scan);
            return kept.ToArray();
        }

        if (IsPng(photograph) && PngChunks(photograph) is { } chunks)
        {
            using var kept = new MemoryStream(photograph.Length);
            kept.Write(PngSignature);
            foreach (var chunk in chunks)
            {
                if (!PngMetadataChunks.Contains(chunk.Type))
                    kept.Write(photograph, chunk.Start, chunk.Length);
            }

            return kept.ToArray();
        }

        throw new PhotographNotStrippableException(
            "A photograph is in a format Calletec cannot remove location data from, so it was not sent.");
    }

    private static bool IsJpeg(byte[] bytes) => bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    private static bool IsPng(byte[] bytes) => bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(PngSignature);

    private readonly record struct Part(int Start, int Length, byte Marker, string Type);

    /// <summary>The marker segments before the image data (start of scan), or null when they do not parse.</summary>
    private static List<Part>? JpegSegments(byte[] bytes)
    {
        var parts = new List<Part>();
        var at = 2;
        while (at + 4 <= bytes.Length)
        {
            if (bytes[at] != 0xFF)
                return null;
            var marker = bytes[at + 1];
            if (marker == 0xFF)
            {
                at++;
                continue;
            }

            if (marker == 0xDA)
                return parts;
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at + 2, 2));
            if (length < 2 || at + 2 + length > bytes.Length)
                return null;
            parts.Add(new Part(at, 2 + length, marker, string.Empty));
            at += 2 + length;
        }

        return null;
    }

    private static bool IsJpegMetadata(byte[] bytes, Part segment)
    {
        if (segment.Marker == 0xED)
            return true;
        if (segment.Marker != 0xE1)
            return false;
        var payload = Encoding.ASCII.GetString(bytes, segment.Start + 4, Math.Min(29, segment.Length - 4));
        return payload.StartsWith("Exif", StringComparison.Ordinal)
            || payload.StartsWith("http://ns.adobe.com/xap/1.0/", StringComparison.Ordinal)
            || payload.StartsWith("http://ns.adobe.com/xmp", StringComparison.Ordinal);
    }

    /// <summary>Every chunk up to and with IEND, or null when they do not parse.</summary>
    private static List<Part>? PngChunks(byte[] bytes)
    {
        var parts = new List<Part>();
        var at = 8;
        while (at + 12 <= bytes.Length)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(at, 4));
            if (length > int.MaxValue - 12 || at + 12 + (long)length > bytes.Length)
                return null;
            var type = Encoding.ASCII.GetString(bytes, at + 4, 4);
            parts.Add(new Part(at, 12 + (int)length, 0, type));
            at += 12 + (int)length;
            if (type == "IEND")
                return parts;
        }

        return null;
    }
}
