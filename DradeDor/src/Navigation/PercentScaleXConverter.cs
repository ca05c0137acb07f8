/*
 * Turns a percentage (0 to 100) into a horizontal scale, so a bar drawn at full width shows that
 * share of itself; anything that is not a number shows an empty bar.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DradeDor.Navigation;

/// <summary>A percentage as a horizontal scale transform.</summary>
public sealed class PercentScaleXConverter : IValueConverter
{
    public static PercentScaleXConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var percent = value is IConvertible number ? number.ToDouble(culture) : 0;
        return new ScaleTransform(Math.Clamp(percent, 0, 100) / 100, 1);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
