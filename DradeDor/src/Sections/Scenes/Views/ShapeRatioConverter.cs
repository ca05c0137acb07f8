/*
 * Turns a picture's shape into the width-over-height ratio an AspectBox keeps: a number passes
 * through, a SceneShape or its option gives its ratio, and anything else is square.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>Shape to ratio, for AspectBox.Ratio.</summary>
internal sealed class ShapeRatioConverter : IValueConverter
{
    public static ShapeRatioConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        double ratio when ratio > 0 => ratio,
        SceneShape shape => shape.RatioWidth / (double)shape.RatioHeight,
        SceneShapeOption option => option.Shape.RatioWidth / (double)option.Shape.RatioHeight,
        _ => 1.0,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
