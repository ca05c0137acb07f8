/*
 * Turns a training plan into the JSON input of a start request, and packs a project's document and
 * photographs into a Ustar tar file on disk. PackAsync indexes the given entries by path and reads
 * the project document from them. It renames each image to its storage name through EntryNameFor,
 * then writes the rewritten document followed by each photograph's bytes through
 * HashingWriteStream, which hashes and counts every byte on its way to the file. The returned hex
 * SHA-256 and byte count describe exactly the file written. On any failure the file is deleted and
 * the exception rethrown.
 */
using System.Formats.Tar;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Calletec.Core.Project;
using Calletec.Core.Training;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Builds what a training request carries: the training plan, and every photograph of the
/// project packed together with its document for the service to unpack.
/// </summary>
public static class CalletecCloudTrainingStart
{
    /// <summary>The input for the declared training step.</summary>
    public static JsonElement InputFor(TrainingPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The plan's full step count, e.g. 20 images × 10 repeats × 2 epochs = 400; checked makes
        // an overflow throw OverflowException instead of wrapping into a small or negative number.
        var steps = checked(plan.IncludedImages * plan.NumRepeats * plan.Epochs);
        // A step cap is sent only when TotalSteps is below that product, e.g. 300 against 400;
        // when it is equal or greater, MaxTrainSteps is null.
        return JsonSerializer.SerializeToElement(
            new TrainingStartInput(new TrainingPlanWire(
                plan.IncludedImages,
                plan.NumRepeats,
                plan.Epochs,
                plan.TotalSteps < steps ? plan.TotalSteps : null)),
            CalletecCloudJsonContext.Default.TrainingStartInput);
    }

    /// <summary>
    /// Gathers what follows from the document already read off disk: the document and every
    /// photograph it keeps, stored as <c>photographs/&lt;n&gt;.&lt;ext&gt;</c>, in a tar file.
    /// The document comes back with its photographs under those same names, so what the service
    /// unpacks is a project directory.
    /// </summary>
    public static async Task<(string Sha256, long Bytes)> PackAsync(
        IReadOnlyList<SecureCloudArtifactUploadEntry> entries,
        string objectPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentException.ThrowIfNullOrWhiteSpace(objectPath);

        // Ordinal keys keep paths that differ only in case apart. A repeated path keeps the last
        // entry's bytes and counts once toward the check below.
        var byPath = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Null content fails here, before anything touches disk.
            byPath[entry.Path] = entry.Content ??
                throw new InvalidOperationException(
                    "The training set entry '" + entry.Path + "' carries no bytes.");
        }

        if (!byPath.TryGetValue("project.calletec.json", out var documentBytes))
        {
            throw new InvalidOperationException("The training set carries no project document.");
        }

        var project = LikenessProject.FromJson(System.Text.Encoding.UTF8.GetString(documentBytes.Span));
        // Exactly one distinct path per image plus the document, e.g. 12 images need 13; this
        // checks the count only, and names are matched while writing.
        if (byPath.Count != project.Images.Count + 1)
        {
            throw new InvalidOperationException(
                "The training set's photographs are not the ones its document keeps.");
        }

        // The photographs under their storage names: the service unpacks this document with no
        // further reconciliation.
        var named = project with { };
        // Only Path changes, taken from the zero-based index: index 0 with 'face.JPG' becomes
        // 'photographs/0001.jpg'.
        named.Images = [.. project.Images.Select((image, index) => image with { Path = EntryNameFor(index, image.Path) })];
        var document = named;
        var documentJson = System.Text.Encoding.UTF8.GetBytes(document.ToJson());

        try
        {
            // HashingWriteStream feeds the digest and the count as bytes pass to the file, so the
            // file is never read back.
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long written;
            // FileMode.Create truncates any earlier file at objectPath; FileShare.None keeps other
            // openers out until it closes.
            await using (var file = new FileStream(
                objectPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1 << 20,
                useAsync: true))
            await using (var counted = new HashingWriteStream(file, digest))
            {
                // leaveOpen keeps the counting stream usable after the writer is disposed;
                // disposing the writer writes the archive's closing blocks through it, so they are
                // hashed and counted too.
                await using (var writer = new TarWriter(counted, TarEntryFormat.Ustar, leaveOpen: true))
                {
                    // The document goes first, under the same fixed name the lookup above used.
                    await WriteEntryAsync(writer, "project.calletec.json", documentJson, cancellationToken)
                        .ConfigureAwait(false);
                    for (var index = 0; index < document.Images.Count; index++)
                    {
                        // Bytes are looked up under 'photographs/' plus the zero-based index with
                        // no extension, while the tar entry takes the storage name from the
                        // rewritten document.
                        var name = string.Create(CultureInfo.InvariantCulture, $"photographs/{index}");
                        if (!byPath.TryGetValue(name, out var bytes))
                        {
                            throw new InvalidOperationException(
                                "The training set's photographs are not the ones its document keeps.");
                        }

                        await WriteEntryAsync(writer, document.Images[index].Path, bytes, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                // Read after the writer's block ends, so the closing blocks are already included.
                written = counted.Written;
            }

            // Lowercase hex of 64 characters, over exactly the bytes counted in written.
            return (Convert.ToHexStringLower(digest.GetHashAndReset()), written);
        }
        // No request uploads a half-written package, and none should linger on the machine for
        // want of one.
        catch
        {
            try
            {
                // This also runs on cancellation, so a cancelled pack leaves no file behind.
                File.Delete(objectPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // best effort; the leftover is overwritten the next time a request is built
            }

            // A bare throw keeps the original exception and its stack.
            throw;
        }
    }

    /// <summary>
    /// The name a photograph is stored under: its one-based position in the document, under the
    /// extension it already has when that extension is short and made of letters and digits only.
    /// </summary>
    internal static string EntryNameFor(int index, string builtName)
    {
        var extension = Path.GetExtension(builtName);
        // GetExtension includes the dot, so 1 to 5 ASCII letters or digits may follow it: 'a.JPEG'
        // keeps '.jpeg', 'a.tar.gz' keeps '.gz', and 'a.jp-g' or a name with no extension gets
        // none.
        var safe = extension.Length is > 1 and <= 6 && extension[1..].All(char.IsAsciiLetterOrDigit);
        // D4 pads to four digits, so index 6 gives 0007; from index 9999 on the number grows
        // wider.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"photographs/{index + 1:D4}{(safe ? extension.ToLowerInvariant() : string.Empty)}");
    }

    private static async Task WriteEntryAsync(
        TarWriter writer, string name, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        // A fixed Unix-epoch time, so the modification field of every header is the same on every
        // run.
        var entry = new UstarTarEntry(TarEntryType.RegularFile, name)
        {
            ModificationTime = DateTimeOffset.UnixEpoch,
            DataStream = System.Runtime.InteropServices.MemoryMarshal.TryGetArray(bytes, out var segment)
                ? new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false)
                : new MemoryStream(bytes.ToArray(), writable: false),
        };

        await writer.WriteEntryAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts and hashes every byte written through it.
    /// </summary>
    private sealed class HashingWriteStream(Stream inner, IncrementalHash hash) : Stream
    {
        public long Written { get; private set; }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => Written;

        /// <summary>
        /// Position reports the running count and can't be set, as the stream can't seek.
        /// </summary>
        public override long Position
        {
            get => Written;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            hash.AppendData(buffer);
            Written += buffer.Length;
            inner.Write(buffer);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            hash.AppendData(buffer.Span);
            Written += buffer.Length;
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// Flushing reaches only the inner stream; the hash holds nothing to flush.
        /// </summary>
        public override void Flush() => inner.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Shapes of the serialized input: IncludedImages travels as Photographs, and Epochs as
    /// MaxTrainEpochs.
    /// </summary>
    internal sealed record TrainingStartInput(TrainingPlanWire TrainingPlan);

    internal sealed record TrainingPlanWire(
        int Photographs,
        int NumRepeats,
        int MaxTrainEpochs,
        int? MaxTrainSteps);
}
