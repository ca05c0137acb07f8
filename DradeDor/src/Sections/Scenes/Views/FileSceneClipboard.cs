/*
 * Puts a finished scene on the clipboard: the picture as a bitmap, so it pastes into other
 * programs as an image, read from the card's shown file (its graded copy when a look is on).
 */
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>Copies a scene's picture to the clipboard.</summary>
internal sealed class FileSceneClipboard
{
    /// <summary>Places the picture of <paramref name="image"/> on <paramref name="clipboard"/>.</summary>
    public async Task CopyAsync(SceneImage image, IClipboard clipboard)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(clipboard);
        using var bitmap = new Bitmap(image.DisplayPath);
        await clipboard.SetBitmapAsync(bitmap).ConfigureAwait(true);
    }
}
