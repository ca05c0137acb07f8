/*
 * Turns a safetensors LoRA file with Diffusers key names into a copy with Musubi key names, with
 * the tensor data section copied byte for byte. ConvertFile reads the 8 byte length prefix and the
 * JSON header, and ConvertHeader checks and renames every entry through SplitFactor, MusubiKeyFor
 * and MusubiModuleFor. ConvertHeader then rebuilds a sorted, space-padded header with Write.
 * ConvertFile writes the new prefix and header to a ".part" file and streams the data behind them,
 * hashing the source and the output in the same pass. The rename to the destination and the
 * receipt happen only after the source hashes to the published digest. IsCurrent compares an
 * existing copy against its receipt first, so a finished conversion is not redone.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Models;

/// <summary>
/// Writes the Diffusers adapter a trainer publishes as the Musubi adapter the
/// rest of the app loads, by renaming its keys and nothing else.
/// </summary>
/// <remarks>
/// <para>
/// Every Diffusers module name is mapped to its Musubi name: the blocks of the
/// transformer stack, the two text fusion stacks, and the standalone layers.
/// A name outside that mapping is refused rather than dropped.
/// </para>
/// <para>
/// Nothing is computed. Every tensor keeps its dtype, shape, and exact byte
/// range, and the data section is copied unchanged. The header is padded with
/// spaces to a multiple of eight bytes, so the data section begins on an 8 byte
/// boundary.
/// </para>
/// </remarks>
public static class SceneAdapterConversion
{
    /// <summary>
    /// The architecture recorded in the header's metadata.
    /// </summary>
    public const string Architecture = "Krea-2/lora";

    /// <summary>
    /// The metadata key the converted copy records its source's digest under.
    /// </summary>
    public const string ConvertedFromSha256Key = "calletec.converted_from_sha256";

    /// <summary>
    /// The prefix every renamed lora factor carries, for both the down and the
    /// up factor.
    /// </summary>
    public const string MusubiPrefix = "lora_unet_";

    /// <summary>
    /// Blocks in the <c>transformer_blocks</c> stack.
    /// </summary>
    public const int TransformerBlocks = 28;

    /// <summary>
    /// Blocks in each of the text fusion's <c>layerwise_blocks</c> and
    /// <c>refiner_blocks</c> stacks.
    /// </summary>
    public const int TextFusionBlocks = 2;

    /// <summary>
    /// Every source key must begin with this. MusubiModuleFor strips it before any lookup, and it
    /// never appears in a Musubi name.
    /// </summary>
    private const string DiffusersPrefix = "transformer.";
    /// <summary>
    /// The reserved top-level header key whose value is a map of text. ReadEntries sends it to
    /// ReadMetadata instead of ReadTensor, and Write always emits it first.
    /// </summary>
    private const string MetadataProperty = "__metadata__";

    /// <summary>
    /// Large enough that the hash dominates the cost of the copy, small enough
    /// that a several gigabyte file never has to fit in memory.
    /// </summary>
    private const int CopyBufferBytes = 1024 * 1024;

    /// <summary>
    /// The Musubi module for a Diffusers lora module, where both names are the
    /// path below the <c>transformer.</c> prefix with the factor suffix
    /// removed.
    /// </summary>
    /// <remarks>
    /// Every name this maps is one of the known layers, so an export that grew
    /// another block or layer is refused here instead of being carried over
    /// silently.
    /// </remarks>
    public static string MusubiModuleFor(string diffusersModule)
    {
        ArgumentNullException.ThrowIfNull(diffusersModule);
        // A module outside the transformer prefix cannot be mapped, so it is refused like any
        // other unknown name.
        if (!diffusersModule.StartsWith(DiffusersPrefix, StringComparison.Ordinal))
        {
            throw Unknown(diffusersModule);
        }

        var module = diffusersModule[DiffusersPrefix.Length..];
        // Standalone layers are matched whole and before the block families. So
        // "text_fusion.projector" maps to "txtfusion.projector" and is never mistaken for a text
        // fusion block stack.
        if (StandaloneLayers.TryGetValue(module, out var standalone))
        {
            return standalone;
        }

        // Example: "transformer.transformer_blocks.3.attn.to_q" leaves
        // "transformer_blocks.3.attn.to_q". That matches the first family, so rest is
        // "3.attn.to_q", index 3 is below 28, and the layer "attn.to_q" gives "blocks.3.attn.wq".
        // No two family prefixes overlap, so at most one family can match.
        foreach (var (diffusers, musubi, count) in BlockFamilies)
        {
            if (!module.StartsWith(diffusers, StringComparison.Ordinal))
            {
                continue;
            }

            var rest = module[diffusers.Length..];
            var separator = rest.IndexOf('.', StringComparison.Ordinal);
            // A separator at 0 or missing means an empty or absent block number, as in
            // "transformer_blocks..attn.to_q". Either is refused, as is an index out of range for
            // its family.
            if (separator <= 0 || !TryBlockIndex(rest[..separator], count, out var index))
            {
                throw Unknown(diffusersModule);
            }

            var layer = rest[(separator + 1)..];
            foreach (var (diffusersLayer, musubiLayer) in BlockLayers)
            {
                if (string.Equals(layer, diffusersLayer, StringComparison.Ordinal))
                {
                    // The invariant culture keeps the block number as plain ASCII digits on every
                    // machine, so the renamed key never depends on locale.
                    return musubi + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + musubiLayer;
                }
            }

            // Once a family prefix has matched, an unknown layer fails here instead of falling
            // through to try the other families.
            throw Unknown(diffusersModule);
        }

        throw Unknown(diffusersModule);
    }

    /// <summary>
    /// The Musubi key for a Diffusers factor key.
    /// </summary>
    public static string MusubiKeyFor(string diffusersKey)
    {
        ArgumentNullException.ThrowIfNull(diffusersKey);
        // Example: "transformer.transformer_blocks.3.attn.to_q.lora_A.weight" splits into its
        // module and isDown true. The module renames to "blocks.3.attn.wq" and then to
        // "blocks_3_attn_wq". The result is "lora_unet_blocks_3_attn_wq.lora_down.weight", while a
        // lora_B key gets ".lora_up.weight".
        var (module, isDown) = SplitFactor(diffusersKey);
        var underscored = MusubiModuleFor(module).Replace('.', '_');
        return MusubiPrefix + underscored + (isDown ? ".lora_down.weight" : ".lora_up.weight");
    }

    /// <summary>
    /// Rebuilds a safetensors header with Musubi module names, carrying every
    /// tensor's dtype, shape, and exact byte range over unchanged, adding the
    /// architecture record, and leaving the source's own metadata as it was.
    /// </summary>
    /// <param name="sourceHeader">The header exactly as the file carries it.</param>
    /// <param name="sourceSha256">The downloaded file's SHA-256.</param>
    /// <param name="dataLength">Bytes of tensor data the header indexes.</param>
    /// <param name="modules">How many modules it now names.</param>
    /// <exception cref="InvalidDataException">
    /// The header names a tensor this build does not know, holds its tensors
    /// with gaps or overlaps, or already records a different architecture.
    /// </exception>
    public static byte[] ConvertHeader(
        ReadOnlySpan<byte> sourceHeader,
        string sourceSha256,
        out long dataLength,
        out int modules)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceSha256);

        // ParseHeader also refuses non-space bytes after the JSON, so everything read below comes
        // from one complete JSON value.
        using var document = ParseHeader(sourceHeader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("A safetensors header is a JSON object, and this one is not.");
        }

        // Sorted, ordinal maps make the rebuilt header depend only on its contents. The same
        // source therefore always yields the same header bytes, which IsCurrent compares byte for
        // byte.
        SortedDictionary<string, string> metadata = new(StringComparer.Ordinal);
        SortedDictionary<string, TensorEntry> tensors = new(StringComparer.Ordinal);
        // Keyed by the Diffusers module name without its factor suffix. Each entry records the
        // shared rank and which of the two factors has been seen.
        Dictionary<string, (long? Rank, bool Down, bool Up)> factors = new(StringComparer.Ordinal);

        try
        {
            ReadEntries(root, metadata, tensors, factors);
        }
        catch (InvalidOperationException ex)
        {
            // A key read that drew nothing useable from the value is the header's
            // fault, not this code's bug, and the file is refused like every
            // other malformed one rather than escaping as something else.
            throw new InvalidDataException("The safetensors header carries text this cannot read.", ex);
        }

        // A module needs both its A and its B factor. The message names whichever of the two was
        // found.
        foreach (var pair in factors)
        {
            if (!pair.Value.Down || !pair.Value.Up)
            {
                throw new InvalidDataException(
                    $"'{pair.Key}' carries only its {(pair.Value.Down ? "A" : "B")} factor, so it " +
                    "cannot be merged.");
            }
        }

        if (tensors.Count == 0)
        {
            throw new InvalidDataException("The header names no tensors, so there is nothing to convert.");
        }

        // Offsets are checked only after every entry has been read, because tiling depends on all
        // the tensors together. The returned end of the last tensor is the data length that
        // ConvertFile checks against the file size.
        dataLength = CheckOffsets(tensors.Values);
        modules = factors.Count;

        AddOrConfirm(metadata, "modelspec.architecture", Architecture);
        // The digest is trimmed the same way ConvertFile trims it before comparing, so the
        // recorded value matches the one that was verified.
        AddOrConfirm(metadata, ConvertedFromSha256Key, sourceSha256.Trim());

        return Write(metadata, tensors);
    }

    private static void ReadEntries(
        JsonElement root,
        SortedDictionary<string, string> metadata,
        SortedDictionary<string, TensorEntry> tensors,
        Dictionary<string, (long? Rank, bool Down, bool Up)> factors)
    {
        // A JSON object may repeat a key, and a reader that kept only one of
        // them would quietly drop a tensor this code is meant to account for.
        HashSet<string> names = new(StringComparer.Ordinal);
        // The document is walked property by property, since JsonElement lookups would not reveal
        // repeated names.
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new InvalidDataException("The header names '" + property.Name + "' twice.");
            }

            if (string.Equals(property.Name, MetadataProperty, StringComparison.Ordinal))
            {
                ReadMetadata(property.Value, metadata);
                continue;
            }

            // ReadTensor checks dtype, shape and byte range before any renaming, so a malformed
            // entry fails with its own message.
            var tensor = ReadTensor(property.Name, property.Value);
            var (module, isDown) = SplitFactor(property.Name);
            // MusubiKeyFor splits the key again and refuses any module it cannot map, so an
            // unknown layer stops the whole header here.
            var renamed = MusubiKeyFor(property.Name);
            if (!tensors.TryAdd(renamed, tensor))
            {
                // Two source keys landing on one Musubi key would let the
                // second overwrite the first, which the renamer must never do.
                throw new InvalidDataException(
                    "Two keys in the header land on '" + renamed + "', so one of them would be lost.");
            }

            // The rank is the first dimension of an A factor and the second of a B factor.
            // Example: A [16, 3072] and B [3072, 16] both give rank 16, and a B of [3072, 8]
            // against that A is refused.
            var rank = isDown ? tensor.Shape[0] : tensor.Shape[1];
            // A module seen for the first time gets the default tuple, with a null rank and
            // neither flag set.
            var previous = factors.GetValueOrDefault(module);
            if (previous.Rank is { } earlier)
            {
                if (earlier != rank)
                {
                    throw new InvalidDataException(
                        $"'{module}' has factors of two different ranks ({earlier} and {rank}).");
                }
            }

            // The flags are ORed so the second factor keeps the first one's mark. A repeated
            // factor for one module never gets here, because its renamed key would already have
            // collided above.
            factors[module] = (rank, previous.Down || isDown, previous.Up || !isDown);
        }
    }

    /// <summary>
    /// Converts the file at <paramref name="sourcePath"/>, writing the result
    /// to <paramref name="destinationPath"/>.
    /// </summary>
    /// <param name="sourcePath">The downloaded Diffusers adapter.</param>
    /// <param name="destinationPath">
    /// Where the converted copy belongs. Never the source itself.
    /// </param>
    /// <param name="sourceSha256">
    /// The published hash, which the source must hash back to.
    /// </param>
    /// <param name="cancellationToken">Ends a long copy between buffers.</param>
    /// <exception cref="ArgumentException">The paths coincide.</exception>
    /// <exception cref="InvalidDataException">Not a file this can convert.</exception>
    /// <exception cref="ArtifactVerificationException">
    /// The source does not hash to what was published, so no converted copy is
    /// made from it.
    /// </exception>
    /// <exception cref="OperationCanceledException">The run was stopped.</exception>
    public static SceneAdapterConversionResult ConvertFile(
        string sourcePath,
        string destinationPath,
        string sourceSha256,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceSha256);
        // Refuses a destination that HostPaths judges to be the source, since the output would
        // truncate the file still being read.
        if (HostPaths.AreEqual(sourcePath, destinationPath))
        {
            throw new ArgumentException(
                "The converted copy is written beside the published file, never over it.",
                nameof(destinationPath));
        }

        // A buffer size of 0 turns off FileStream's own buffering, because every read below
        // already goes through large explicit buffers.
        using var source = new FileStream(
            sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileOptions.SequentialScan);

        Span<byte> prefix = stackalloc byte[8];
        // The first 8 bytes hold the header length. ReadExactly throws if the file is shorter than
        // that.
        source.ReadExactly(prefix);
        // The prefix is judged against the file's length, so the header allocation below comes
        // from a length the file can hold.
        if (!Calletec.Core.Rendering.Provenance.SafetensorsHeader.TryReadHeaderLength(
                prefix, source.Length, out var headerLength))
        {
            throw new InvalidDataException(
                "The file does not open with a safetensors header length this can read.");
        }

        var sourceHeader = new byte[headerLength];
        source.ReadExactly(sourceHeader);

        var converted = ConvertHeader(sourceHeader, sourceSha256, out var dataLength, out var modules);
        var dataStart = 8L + headerLength;
        // Example: a 1,000 byte header indexing 5,000,000 bytes of data requires a file of exactly
        // 5,001,008 bytes. This is checked before anything is written.
        if (source.Length != dataStart + dataLength)
        {
            throw new InvalidDataException(
                $"The header indexes {dataLength} bytes of tensor data, and the file carries " +
                $"{source.Length - dataStart}. A truncated or padded file is not converted.");
        }

        var prefixBytes = new byte[8];
        // The new prefix holds the length of the rebuilt, padded header, which usually differs
        // from the source's own.
        BinaryPrimitives.WriteUInt64LittleEndian(prefixBytes, (ulong)converted.Length);

        // The exact length of the converted file. IsCurrent and the receipt both use it.
        var size = prefixBytes.Length + (long)converted.Length + dataLength;
        // The full path is taken first so a bare file name still resolves to a folder. A null
        // result is refused.
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath))
            ?? throw new ArgumentException("The converted copy needs a folder to go in.", nameof(destinationPath));
        var fileName = Path.GetFileName(destinationPath);

        // A retry after a pass that landed changes nothing, so it is not made to
        // redo the copy, and a file whose receipt disagrees with its bytes is
        // remade rather than trusted.
        var current = IsCurrent(destinationPath, directory, fileName, prefixBytes, converted, size, cancellationToken);
        if (current is not null)
        {
            return new SceneAdapterConversionResult(destinationPath, SceneAdapterConversionState.AlreadyConverted, modules, current);
        }

        Directory.CreateDirectory(directory);

        // The old receipt goes before the file it vouches for is replaced, so an
        // interruption never leaves a receipt vouching for bytes the file no
        // longer holds.
        StagedModelReceipt.Remove(directory, fileName);

        // The temporary file sits beside the destination, so the move below renames within one
        // folder.
        var temporary = destinationPath + ".part";
        string resultSha256;
        try
        {
            // Two running digests are kept. sourceHash covers the whole source file as read, and
            // converting covers exactly the bytes written to the new file. Because the data
            // section is the same in both, one pass over it feeds both.
            using var sourceHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var converting = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            sourceHash.AppendData(prefix);
            sourceHash.AppendData(sourceHeader);
            converting.AppendData(prefixBytes);
            converting.AppendData(converted);

            // FileMode.Create truncates any ".part" left behind by an interrupted run.
            using (var output = new FileStream(
                temporary, FileMode.Create, FileAccess.Write, FileShare.None, 0, FileOptions.SequentialScan))
            {
                output.Write(prefixBytes);
                output.Write(converted);
                CopyData(source, output, sourceHash, converting, dataLength, cancellationToken);
                // Flushing to disk before the rename means the file that appears under the
                // destination name already has its bytes stored.
                output.Flush(flushToDisk: true);
            }

            // The source digest is known only after the whole data section has been read. A
            // mismatch throws, the catch below deletes the ".part", and the destination keeps
            // whatever it held before.
            var publishedHash = Convert.ToHexStringLower(sourceHash.GetHashAndReset());
            // The computed digest is lowercase hex and the comparison is ordinal, so the published
            // value is compared only after trimming.
            if (!string.Equals(publishedHash, sourceSha256.Trim(), StringComparison.Ordinal))
            {
                // Nothing is renamed and nothing is written on top of the
                // source.
                throw new ArtifactVerificationException(
                    $"The file being converted hashes to {publishedHash}, not the published " +
                    $"{sourceSha256.Trim()}, so no converted copy was made from it.");
            }

            var convertedSha256 = Convert.ToHexStringLower(converting.GetHashAndReset());

            // Overwriting replaces an earlier copy whose receipt was already removed above.
            File.Move(temporary, destinationPath, overwrite: true);

            resultSha256 = convertedSha256;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file before the exception
            // carries on to the caller.
            TryDelete(temporary);
            throw;
        }

        // The receipt is written only after the move has landed. It records the converted file's
        // digest and length, not the source's.
        StagedModelReceipt.WriteForLanded(
            directory,
            fileName,
            new StagedModelReceipt(
                Id: fileName,
                Sha256: resultSha256,
                Length: size,
                StagedUtc: DateTimeOffset.UtcNow,
                SourceUrl: null!));

        return new SceneAdapterConversionResult(destinationPath, SceneAdapterConversionState.Converted, modules, resultSha256);
    }

    private static JsonDocument ParseHeader(ReadOnlySpan<byte> header)
    {
        try
        {
            // ParseValue reads a single JSON value and leaves the reader just past it, so
            // BytesConsumed marks where the padding begins.
            var reader = new Utf8JsonReader(header);
            var document = JsonDocument.ParseValue(ref reader);

            // Spaces alone are legal padding and no other byte is. Anything left
            // over that is not one says the length prefix disagrees with the
            // JSON, which is a malformed file rather than a drifted one.
            var tail = header[(int)reader.BytesConsumed..];
            for (var i = 0; i < tail.Length; i++)
            {
                if (tail[i] != (byte)' ')
                {
                    // The document is disposed here because the throw keeps it from ever reaching
                    // the caller's using.
                    document.Dispose();
                    throw new InvalidDataException(
                        "The safetensors header carries bytes after its JSON that are not padding.");
                }
            }

            return document;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException("The safetensors header is not JSON this can read.", ex);
        }
    }

    private static void ReadMetadata(JsonElement value, SortedDictionary<string, string> metadata)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The header's metadata is not a map of names to text.");
        }

        foreach (var property in value.EnumerateObject())
        {
            // Only text values are accepted, because Write re-emits every entry as a string.
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException(
                    "The metadata entry '" + property.Name + "' is not text, and it would not " +
                    "survive the conversion unchanged.");
            }

            // A repeated metadata name is refused rather than letting one value replace the other.
            if (!metadata.TryAdd(property.Name, property.Value.GetString()!))
            {
                throw new InvalidDataException("The metadata names '" + property.Name + "' twice.");
            }
        }
    }

    private static TensorEntry ReadTensor(string key, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("'" + key + "' is not a tensor entry.");
        }

        string? dtype = null;
        long[]? shape = null;
        long[]? offsets = null;
        foreach (var property in value.EnumerateObject())
        {
            switch (property.Name)
            {
                // Each field is accepted once. A second dtype, shape or data_offsets, a dtype that
                // is not a string, or any other field name falls to the default case and is
                // refused.
                case "dtype" when property.Value.ValueKind == JsonValueKind.String && dtype is null:
                    dtype = property.Value.GetString();
                    break;
                case "shape" when shape is null:
                    shape = Numbers(key, property.Value);
                    break;
                case "data_offsets" when offsets is null:
                    offsets = Numbers(key, property.Value);
                    break;
                default:
                    throw new InvalidDataException(
                        "'" + key + "' carries a field this does not know: '" + property.Name + "'.");
            }
        }

        // The dtype's byte width comes from FloatDtypes, so any dtype outside that table is
        // refused.
        if (dtype is null || !FloatDtypes.TryGetValue(dtype, out var width))
        {
            throw new InvalidDataException(
                "'" + key + "' is not stored as a floating-point dtype this knows.");
        }

        if (shape is null || shape.Length != 2 || shape[0] <= 0 || shape[1] <= 0)
        {
            throw new InvalidDataException("'" + key + "' is not a two-dimensional LoRA factor.");
        }

        // The span must equal the element count times the width. Example: F16 [16, 3072] must span
        // 16 × 3072 × 2 = 98,304 bytes, as in [0, 98304]. Because that product is positive, the
        // end also always lies after the start.
        if (offsets is null || offsets.Length != 2 || offsets[1] - offsets[0] != ByteCount(key, shape, width))
        {
            throw new InvalidDataException(
                "'" + key + "' does not occupy the bytes its dtype and shape say it should.");
        }

        return new TensorEntry(dtype, shape, offsets[0], offsets[1]);
    }

    private static long ByteCount(string key, long[] shape, int width)
    {
        try
        {
            // The product is checked, so a huge declared shape fails as bad data instead of
            // wrapping to a small or negative size.
            return checked(shape[0] * shape[1] * width);
        }
        catch (OverflowException ex)
        {
            throw new InvalidDataException("'" + key + "' declares a shape too large to be a file.", ex);
        }
    }

    private static long[] Numbers(string key, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("'" + key + "' carries a field that should be a list of numbers.");
        }

        List<long> numbers = [];
        foreach (var element in value.EnumerateArray())
        {
            // TryGetInt64 refuses fractions and values beyond a long, and the sign check refuses
            // negatives. Only whole, non-negative counts get through.
            if (element.ValueKind != JsonValueKind.Number
                || !element.TryGetInt64(out var number)
                || number < 0)
            {
                throw new InvalidDataException("'" + key + "' carries a number that is not a whole count.");
            }

            numbers.Add(number);
        }

        return numbers.ToArray();
    }

    /// <summary>
    /// The offsets must tile the data section from its start with no gap and no
    /// overlap, which is the only layout a safetensors file has. Doing this at
    /// the header, rather than after copying, is what lets an overlapping header
    /// claiming more bytes than the file carries fail before any of them are
    /// written.
    /// </summary>
    private static long CheckOffsets(IEnumerable<TensorEntry> tensors)
    {
        long next = 0;
        // Tensors are walked in start order, with ties broken by end. Example: [0,100) then
        // [100,250) returns 250. A tensor starting at 90 or at 120 after that first one is refused
        // as an overlap or a gap.
        foreach (var tensor in tensors.OrderBy(t => t.Start).ThenBy(t => t.End))
        {
            // next starts at 0, so the first tensor must begin at the very start of the data
            // section.
            if (tensor.Start != next)
            {
                throw new InvalidDataException(
                    "The tensors do not tile the data section from its start with no gap and no overlap.");
            }

            next = tensor.End;
        }

        return next;
    }

    private static void AddOrConfirm(SortedDictionary<string, string> metadata, string key, string value)
    {
        // A value already present and equal is kept as is, and an absent key is added. Only a
        // different existing value is refused.
        if (metadata.TryGetValue(key, out var existing)
            && !string.Equals(existing, value, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"The source already records {key} as '{existing}'. The conversion adds that entry and " +
                "never changes one the file already carries.");
        }

        metadata[key] = value;
    }

    private static byte[] Write(
        SortedDictionary<string, string> metadata,
        SortedDictionary<string, TensorEntry> tensors)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Indented = false }))
        {
            writer.WriteStartObject();

            // Metadata is written first, then the tensors in ordinal key order. Each tensor keeps
            // its original offsets, because the data section is copied in its original order.
            writer.WriteStartObject(MetadataProperty);
            foreach (var (name, text) in metadata)
            {
                writer.WriteString(name, text);
            }

            writer.WriteEndObject();

            foreach (var (name, tensor) in tensors)
            {
                writer.WriteStartObject(name);
                writer.WriteString("dtype", tensor.Dtype);
                writer.WriteStartArray("shape");
                foreach (var dimension in tensor.Shape)
                {
                    writer.WriteNumberValue(dimension);
                }

                writer.WriteEndArray();
                writer.WriteStartArray("data_offsets");
                writer.WriteNumberValue(tensor.Start);
                writer.WriteNumberValue(tensor.End);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        // Spaces pad the header to a multiple of eight bytes, so the data
        // section begins on an 8 byte boundary.
        var padding = (8 - stream.Length % 8) % 8;
        for (long i = 0; i < padding; i++)
        {
            stream.WriteByte((byte)' ');
        }

        return stream.ToArray();
    }

    /// <summary>
    /// The converted copy's digest when the copy already on disk is the bytes
    /// this would write, or <see langword="null"/> when it is not.
    /// </summary>
    /// <remarks>
    /// A file that carries the expected prefix, header, and length but whose
    /// data section drifted from its receipt is not returned as current and is
    /// remade.
    /// </remarks>
    private static string? IsCurrent(
        string destinationPath,
        string directory,
        string fileName,
        byte[] prefix,
        byte[] header,
        long expectedLength,
        CancellationToken cancellationToken)
    {
        // Cheap checks come first. A missing file, a missing receipt, or a receipt of the wrong
        // length returns null before the file is opened.
        if (!File.Exists(destinationPath)
            || StagedModelReceipt.TryRead(directory, fileName) is not { } receipt
            || receipt.Length != expectedLength)
        {
            return null;
        }

        try
        {
            using var destination = new FileStream(
                destinationPath, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileOptions.SequentialScan);
            if (destination.Length != expectedLength)
            {
                return null;
            }

            // The prefix and header that would be written are compared byte for byte. The header
            // records the source digest, so a copy made from a different source fails here.
            var begin = new byte[prefix.Length + header.Length];
            destination.ReadExactly(begin);
            if (!begin.AsSpan(0, prefix.Length).SequenceEqual(prefix)
                || !begin.AsSpan(prefix.Length).SequenceEqual(header))
            {
                return null;
            }

            // The whole file is hashed, data section included, so a copy whose data drifted after
            // its receipt was written is caught.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(begin);
            var buffer = new byte[CopyBufferBytes];
            int read;
            while ((read = destination.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked between buffers, because hashing several gigabytes can
                // take a while.
                cancellationToken.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
            }

            var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
            // Case is ignored against the receipt's digest, and the digest returned is the
            // lowercase one computed here.
            return string.Equals(digest, receipt.Sha256, StringComparison.OrdinalIgnoreCase)
                ? digest
                : null;
        }
        catch (IOException)
        {
            // Not openable for reading is not current, and the staging below
            // then replaces it rather than this check having failed the run.
            return null;
        }
    }

    private static void CopyData(
        Stream source,
        Stream destination,
        IncrementalHash sourceHash,
        IncrementalHash copyHash,
        long length,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[CopyBufferBytes];
        var remaining = length;
        while (remaining > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A read is capped at what remains, so it never reaches past the data section. The
            // cast to int is within range because the cap is at most the buffer length.
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            // A read of zero bytes before remaining reaches zero means the stream ended early.
            // This throws, because looping would never finish.
            if (read == 0)
            {
                throw new InvalidDataException("The file ended before its tensor data did.");
            }

            // Both digests get the same bytes, because the data section is identical in the source
            // and the converted file.
            sourceHash.AppendData(buffer, 0, read);
            copyHash.AppendData(buffer, 0, read);
            destination.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    private static (string Module, bool IsDown) SplitFactor(string key)
    {
        // An A factor is the down factor and a B factor is the up factor. The range drops the
        // suffix to leave the module name.
        if (key.EndsWith(".lora_A.weight", StringComparison.Ordinal))
        {
            return (key[..^".lora_A.weight".Length], true);
        }

        if (key.EndsWith(".lora_B.weight", StringComparison.Ordinal))
        {
            return (key[..^".lora_B.weight".Length], false);
        }

        // Any key that is not a lora_A or lora_B factor is refused, which holds for both header
        // reading and key renaming.
        throw new InvalidDataException(
            "'" + key + "' is not a lora_A or lora_B factor, so it would be dropped by the conversion.");
    }

    private static bool TryBlockIndex(string text, int count, out int index)
    {
        // Canonical digits only, so two block names cannot alias by sharing a
        // leading zero.
        index = 0;
        // NumberStyles.None refuses signs and whitespace. The round trip refuses leading zeros.
        // Example: "03" parses to 3 but prints as "3", so it is refused, and "28" fails the bound
        // for a 28 block stack.
        return int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out index)
            && index < count
            && string.Equals(index.ToString(System.Globalization.CultureInfo.InvariantCulture), text, StringComparison.Ordinal);
    }

    private static InvalidDataException Unknown(string module) =>
        new("'" + module + "' is not a Krea 2 layer this conversion knows, so it would be dropped.");

    private static void TryDelete(string path)
    {
        try
        {
            // Deletion is best effort. An I/O or access failure is swallowed so the exception
            // being handled in ConvertFile is the one rethrown.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The modules inside one block.</summary>
    private static readonly (string Diffusers, string Musubi)[] BlockLayers =
    [
        ("attn.to_q", "attn.wq"),
        ("attn.to_k", "attn.wk"),
        ("attn.to_v", "attn.wv"),
        ("attn.to_out.0", "attn.wo"),
        ("attn.to_gate", "attn.gate"),
        ("ff.gate", "mlp.gate"),
        ("ff.up", "mlp.up"),
        ("ff.down", "mlp.down"),
    ];

    /// <summary>Krea layers that live outside every block stack.</summary>
    private static readonly Dictionary<string, string> StandaloneLayers = new(StringComparer.Ordinal)
    {
        ["img_in"] = "first",
        ["final_layer.linear"] = "last.linear",
        ["time_embed.linear_1"] = "tmlp.0",
        ["time_embed.linear_2"] = "tmlp.2",
        ["time_mod_proj"] = "tproj.1",
        ["txt_in.linear_1"] = "txtmlp.1",
        ["txt_in.linear_2"] = "txtmlp.3",
        ["text_fusion.projector"] = "txtfusion.projector",
    };

    /// <summary>Block stacks, in Diffusers's own prefix and Musubi's, and count.</summary>
    private static readonly (string Diffusers, string Musubi, int Count)[] BlockFamilies =
    [
        ("transformer_blocks.", "blocks.", TransformerBlocks),
        ("text_fusion.layerwise_blocks.", "txtfusion.layerwise_blocks.", TextFusionBlocks),
        ("text_fusion.refiner_blocks.", "txtfusion.refiner_blocks.", TextFusionBlocks),
    ];

    /// <summary>
    /// Maps each accepted dtype to its bytes per element, which ReadTensor passes to ByteCount.
    /// </summary>
    private static readonly Dictionary<string, int> FloatDtypes = new(StringComparer.Ordinal)
    {
        ["F64"] = 8,
        ["F32"] = 4,
        ["F16"] = 2,
        ["BF16"] = 2,
    };

    /// <summary>
    /// Start and End are byte offsets within the data section, with End exclusive. They are copied
    /// into the rebuilt header unchanged.
    /// </summary>
    private sealed record TensorEntry(
        string Dtype,
        long[] Shape,
        long Start,
        long End);
}
