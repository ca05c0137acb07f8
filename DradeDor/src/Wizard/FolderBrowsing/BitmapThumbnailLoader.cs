/*
 * Decodes thumbnails at a width with Avalonia's bitmap decoder, from streams opened through the
 * folder-browse source, off the UI thread. A format the decoder can't take is decoded from the
 * readable copy the photograph reader makes of it. Failures give no image.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DradeDor.Wizard.FolderBrowsing;

/// <summary>Loads thumbnails by decoding the files themselves.</summary>
public sealed class BitmapThumbnailLoader : IThumbnailLoader
{
    private readonly IFolderBrowseSource _files;
    private readonly IPhotographReader? _reader;

    public BitmapThumbnailLoader(IFolderBrowseSource files, IPhotographReader? reader = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        _files = files;
        _reader = reader;
    }

    public async Task<IImage?> LoadAsync(string file, int width, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        var (image, unreadable) = await Task.Run(() => Decode(file, width, cancellationToken), cancellationToken).ConfigureAwait(false);
        if (image is not null || !unreadable || _reader is null)
        {
            return image;
        }

        string? copy;
        try
        {
            copy = await _reader.ReadableCopyAsync(file, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is not OperationCanceledException)
        {
            return null;
        }
        return copy is null ? null : (await Task.Run(() => Decode(copy, width, cancellationToken), cancellationToken).ConfigureAwait(false)).Image;
    }

    /// <summary>The decoded thumbnail, or whether the file is a format the decoder can't take.</summary>
    private (IImage? Image, bool Unreadable) Decode(string file, int width, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using Stream? source = _files.OpenRead(file);
            if (source is null)
            {
                return (null, false);
            }
            if (InAppDecoder.Sniff(source, out Stream readable) is not null)
            {
                return (null, true);
            }
            using Stream? replacement = ReferenceEquals(readable, source) ? null : readable;
            return (Bitmap.DecodeToWidth(readable, Math.Max(1, width), BitmapInterpolationMode.MediumQuality), false);
        }
        catch (Exception caught) when (caught is not OperationCanceledException)
        {
            return (null, false);
        }
    }
}
