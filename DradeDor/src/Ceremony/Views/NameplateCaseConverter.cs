/*
 * Upper-cases string values for display and passes anything else, null included, through
 * unchanged; it is one-way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace DradeDor.Ceremony.Views;

public sealed class NameplateCaseConverter : IValueConverter
{
    public static NameplateCaseConverter Instance { get; } = new();

    public object Convert(
        object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string s)
        {
            // Invariant rules, not the culture argument, so the result does not vary by locale.
            return s.ToUpperInvariant();
        }

        return value;
    }

    public object ConvertBack(
        object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
