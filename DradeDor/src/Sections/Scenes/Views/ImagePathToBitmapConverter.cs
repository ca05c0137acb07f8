/*
 * Loads a picture file into a bitmap for an Image: the strip decodes a small copy to its width,
 * the frame the picture as it is. A missing or unreadable file shows nothing.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>A file path to a bitmap.</summary>
internal sealed class ImagePathToBitmapConverter(int? decodeWidth) : IValueConverter
{
    /// <summary>For the strip's thumbnails.</summary>
    public static ImagePathToBitmapConverter Strip { get; } = new(320);

    /// <summary>For a picture shown whole.</summary>
    public static ImagePathToBitmapConverter Whole { get; } = new(null);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            return decodeWidth is int width ? Bitmap.DecodeToWidth(stream, width) : new Bitmap(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
