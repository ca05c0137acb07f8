/*
 * Turns a picture's file path into a bitmap for an Image; an empty, missing or unreadable file
 * gives no picture.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace DradeDor.Ceremony.Views;

public sealed class PicturePathConverter : IValueConverter
{
    public static PicturePathConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }
        try
        {
            return new Bitmap(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
