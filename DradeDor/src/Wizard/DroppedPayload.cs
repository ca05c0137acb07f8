/*
 * Reads what a drop carries, in the order the drop handler tries it: local files, files another
 * program promises, a picture's bytes, a drawn picture, then an address to fetch. Also answers,
 * without reading anything, whether a drag offers any of them, and encodes a drawn picture as PNG.
 */
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace DradeDor.Wizard;

/// <summary>What a drop carries; the handler takes the first part present.</summary>
public sealed record DroppedPayload(
    IReadOnlyList<string>? Files,
    PromisedFiles? Promised,
    ReadOnlyMemory<byte> Bytes,
    Bitmap? Drawn,
    Uri? Fetch,
    Uri? Referer,
    string Extension,
    string Stem)
{
    /// <summary>Whether the drag offers anything <see cref="Read"/> can take.</summary>
    public static bool Offers(IDataTransfer transfer, IDroppedFilePromise promise)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        return transfer.Contains(DataFormat.File)
            || promise.Offers(transfer)
            || transfer.Contains(DataFormat.Bitmap)
            || transfer.Contains(DataFormat.Text);
    }

    /// <summary>What the drop carries, or null when it carries nothing a photograph can come from.</summary>
    public static DroppedPayload? Read(IDataTransfer transfer, IDroppedFilePromise promise)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        var files = transfer.TryGetFiles()?.Select(item => item.TryGetLocalPath()).OfType<string>().ToList();
        if (files is { Count: > 0 })
            return new DroppedPayload(files, null, ReadOnlyMemory<byte>.Empty, null, null, null, string.Empty, string.Empty);

        if (promise.Offers(transfer) && promise.Take(transfer) is { } promised)
            return new DroppedPayload(null, promised, ReadOnlyMemory<byte>.Empty, null, null, null, string.Empty, string.Empty);

        // A file:// address names a local file; an http(s) one is fetched.
        var text = transfer.TryGetText();
        if (DroppedAddress.LocalPath(text) is { } local)
            return new DroppedPayload([local], null, ReadOnlyMemory<byte>.Empty, null, null, null, string.Empty, string.Empty);

        if (transfer.TryGetBitmap() is { } drawn)
            return new DroppedPayload(null, null, ReadOnlyMemory<byte>.Empty, drawn, null, null, ".png", "dropped");

        if (DroppedAddress.Fetchable(text) is { } address)
            return new DroppedPayload(null, null, ReadOnlyMemory<byte>.Empty, null, address, null, string.Empty, string.Empty);

        return null;
    }

    /// <summary>The drawn picture encoded as PNG, off the UI thread.</summary>
    public static Task<ReadOnlyMemory<byte>> EncodeAsync(Bitmap drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        return Task.Run(() =>
        {
            using var encoded = new MemoryStream();
            drawn.Save(encoded);
            return (ReadOnlyMemory<byte>)encoded.ToArray();
        });
    }
}
