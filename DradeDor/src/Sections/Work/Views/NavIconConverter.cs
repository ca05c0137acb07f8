using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DradeDor.Sections.Work.Views;

/// <summary>A rail entry's icon name ("Scenes") to the path data of its resource ("Icon.Scenes").</summary>
public sealed class NavIconConverter : IValueConverter
{
    public static NavIconConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string { Length: > 0 } name
        && Application.Current?.TryGetResource("Icon." + name, Application.Current.ActualThemeVariant, out var found) == true
        && found is Geometry geometry
            ? geometry
            : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
