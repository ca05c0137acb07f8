/*
 * Turns a help tip (heading, lines and a quieter closing line) into the card a tooltip shows;
 * no tip gives no tooltip.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DradeDor.Onboarding;

namespace DradeDor.Ceremony.Passage.Views;

public sealed class TipCardConverter : IValueConverter
{
    public static TipCardConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not SetupTip tip)
        {
            return null;
        }
        var card = new StackPanel { Spacing = 6, MaxWidth = 260 };
        card.Children.Add(new TextBlock { Text = tip.Heading, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var line in tip.Lines)
        {
            card.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
        }
        if (!string.IsNullOrWhiteSpace(tip.Quiet))
        {
            card.Children.Add(new TextBlock { Text = tip.Quiet, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        }
        return card;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
