/*
 * Reads the parts of a .safetensors file that sit before and inside its JSON header, and scans
 * tensor payloads only when a caller passes their bytes to Scan. A caller first checks the 8-byte
 * length prefix with TryReadHeaderLength and reads that many bytes of header JSON. It then passes
 * those bytes to ReadTensors, TensorDataEnd or ReadMetadata, each of which parses the header again
 * on its own call. Malformed JSON does not escape these readers as an exception; it becomes null
 * or LoraMetadata.None. Scan checks a payload for NaN, infinity and all-zero contents by masking
 * the raw bits of each value.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Calletec.Core.Rendering.Provenance;

/// <summary>
/// Reads the JSON header that leads a .safetensors file.
/// </summary>
public static class SafetensorsHeader
{
    /// <summary>
    /// Bytes before the header: a container packs a u64 little-endian byte count
    /// for what follows, which is how a reader reaches the metadata without
    /// buffering the weights behind it.
    /// </summary>
    public const int LengthPrefixBytes = 8;
    /// <summary>
    /// 16 &lt;&lt; 20 is 16,777,216 bytes. A declared length above this is rejected, which also
    /// keeps the later cast to int in range.
    /// </summary>
    public const int MaximumHeaderBytes = 16 << 20;

    /// <summary>
    /// The key a container's author may put their own strings under.
    /// </summary>
    public const string MetadataProperty = "__metadata__";

    public static bool TryReadHeaderLength(
        ReadOnlySpan<byte> prefix, long fileLength, out int headerLength)
    {
        headerLength = 0;

        // A short prefix leaves headerLength at 0 and fails rather than reading past the span.
        if (prefix.Length < LengthPrefixBytes) return false;

        ulong declared = BinaryPrimitives.ReadUInt64LittleEndian(prefix);

        // A zero length leaves no header to parse, so it fails like an oversized one.
        if (declared == 0 || declared > MaximumHeaderBytes) return false;

        // A negative fileLength means the size is unknown, and this check is skipped. Otherwise
        // the header must fit after the prefix: for a 1000-byte file, 992 passes and 993 fails.
        if (fileLength >= 0 && (long)declared > fileLength - LengthPrefixBytes) return false;

        // The narrowing is exact because declared is at most MaximumHeaderBytes here.
        headerLength = (int)declared;
        return true;
    }

    /// <summary>
    /// The header&#x2019;s tensors, or null. Namely:
    /// <list type="bullet">
    ///   <item><description>null for input that is not JSON with an object at the root, or whose tensor entries are not what a .safetensors header carries;</description></item>
    ///   <item><description>an empty list for a well-formed header that names none.</description></item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<SafetensorsTensor>? ReadTensors(ReadOnlySpan<byte> headerJson)
    {
        if (headerJson.IsEmpty) return null;

        try
        {
            // A parse failure throws JsonException and lands in the catch below, so bad JSON
            // yields null rather than an exception.
            Utf8JsonReader reader = new(headerJson);
            using JsonDocument document = JsonDocument.ParseValue(ref reader);

            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;

            List<SafetensorsTensor> tensors = [];

            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // The metadata block is not a tensor and is skipped, so a header holding only
                // metadata gives an empty list.
                if (property.NameEquals(MetadataProperty)) continue;

                // One malformed entry makes the whole result null rather than being dropped.
                // TryGetInt64 on an offset that is not a number throws InvalidOperationException,
                // which the catch also turns into null.
                if (property.Value.ValueKind != JsonValueKind.Object
                    || !property.Value.TryGetProperty("data_offsets", out JsonElement span)
                    || span.ValueKind != JsonValueKind.Array
                    || span.GetArrayLength() != 2
                    || !span[0].TryGetInt64(out long begin)
                    || !span[1].TryGetInt64(out long end)
                    || begin < 0 || end < begin)
                    return null;

                // A missing or non-string dtype becomes an empty string instead of failing; Scan
                // would reject that type, because FloatBytes gives 0 for it.
                string type = property.Value.TryGetProperty("dtype", out JsonElement element)
                          && element.ValueKind == JsonValueKind.String
                    ? element.GetString() ?? string.Empty
                    : string.Empty;

                tensors.Add(new SafetensorsTensor(property.Name, type, begin, end));
            }

            return tensors;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The end of the last tensor&#x2019;s bytes, relative to the end of the header:
    /// 0 when the header names no tensors, null when it cannot be read.
    /// </summary>
    public static long? TensorDataEnd(ReadOnlySpan<byte> headerJson)
    {
        IReadOnlyList<SafetensorsTensor>? tensors = ReadTensors(headerJson);

        // Null is passed on so a caller can tell an unreadable header from one with no tensors,
        // which gives 0.
        if (tensors is null) return null;

        // End is relative to the header's end. Tensors at [0, 8] and [8, 24] give 24, so the data
        // ends 8 + header length + 24 bytes into the file.
        return tensors.Count == 0 ? 0L : tensors.Max(tensor => tensor.End);
    }

    /// <summary>
    /// The width in bytes of one value of a floating-point element type a
    /// .safetensors header declares, or 0 when <paramref name="dataType"/> is not one.
    /// </summary>
    public static int FloatBytes(string dataType) => dataType switch
    {
        "F64" => 8,
        "F32" => 4,
        "F16" or "BF16" => 2,

        _ => 0,
    };

    /// <summary>
    /// Walks every value of a tensor&#x2019;s payload, in its own type, and says
    /// whether any value is a NaN or an infinity, and whether every value is zero.
    /// </summary>
    public static (bool HasNonFinite, bool AllZero) Scan(string dataType, ReadOnlySpan<byte> data)
    {
        int width = FloatBytes(dataType);

        // Integer and other element types are refused with an exception rather than scanned at a
        // guessed width.
        if (width == 0)
            throw new ArgumentException($"'{dataType}' is not a floating-point type this reads.", nameof(dataType));

        // An all-ones exponent is a NaN or an infinity; a value with nothing set
        // but the sign bit is a zero.
        (ulong exponent, ulong magnitude) = dataType switch
        {
            "F64"  => (0x7FF0_0000_0000_0000UL, 0x7FFF_FFFF_FFFF_FFFFUL),
            "F32"  => (0x7F80_0000UL, 0x7FFF_FFFFUL),
            "F16"  => (0x7C00UL, 0x7FFFUL),
            _      => (0x7F80UL, 0x7FFFUL), // BF16 is an F32 cut in two.
        };

        // allZero starts true, so an empty payload reports (false, true).
        bool hasNonFinite = false, allZero = true;

        // Trailing bytes fewer than one value's width are ignored. The loop does not stop at the
        // first non-finite value, because allZero still needs every value.
        for (int offset = 0; offset + width <= data.Length; offset += width)
        {
            ReadOnlySpan<byte> value = data.Slice(offset, width);

            // Values are read little-endian. F16 and BF16 both take the 16-bit arm and differ only
            // in their masks.
            ulong bits = width switch
            {
                8 => BinaryPrimitives.ReadUInt64LittleEndian(value),
                4 => BinaryPrimitives.ReadUInt32LittleEndian(value),
                _ => BinaryPrimitives.ReadUInt16LittleEndian(value),
            };

            hasNonFinite |= (bits & exponent) == exponent;
            // The sign bit lies outside magnitude, so an F16 0x8000 (negative zero) counts as
            // zero. An F16 0x7C00 sets every exponent bit and counts as non-finite.
            allZero      &= (bits & magnitude) == 0;
        }

        return (hasNonFinite, allZero);
    }

    /// <summary>
    /// The string values of the metadata block in <paramref name="headerJson"/>,
    /// or <see cref="LoraMetadata.None"/> when there is no readable block.
    /// </summary>
    public static LoraMetadata ReadMetadata(ReadOnlySpan<byte> headerJson)
    {
        if (headerJson.IsEmpty) return LoraMetadata.None;

        try
        {
            Utf8JsonReader reader = new(headerJson);
            using JsonDocument document = JsonDocument.ParseValue(ref reader);

            // A root that is not an object, a missing block, and a block that is not an object all
            // give None, the same as an empty header.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(MetadataProperty, out JsonElement block)
                || block.ValueKind != JsonValueKind.Object)
                return LoraMetadata.None;

            // Only string values are kept; a non-string value is skipped and does
            // not spoil the other fields.
            Dictionary<string, string> values = new(StringComparer.Ordinal);

            // Keys compare ordinally, so names that differ only in case stay separate. The indexer
            // assignment means a name repeated in the block keeps its last string value instead of
            // throwing.
            foreach (JsonProperty property in block.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String
                    && property.Value.GetString() is string value)
                    values[property.Name] = value;

            return LoraMetadata.From(values);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // A corrupt header reads as having no metadata rather than failing the caller.
            return LoraMetadata.None;
        }
    }
}
