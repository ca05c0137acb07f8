/*
 * A size made for text at 100 %, grown with the applied text scale. A single number gives a
 * double; a comma list gives column definitions whose pixel widths are scaled and whose star and
 * Auto widths are kept as written.
 */
using System.Globalization;
using Avalonia.Controls;

namespace DradeDor.Themes;

/// <summary>Markup: <c>{themes:TextScaled 296}</c> or <c>{themes:TextScaled '150,*'}</c>.</summary>
public sealed class TextScaledExtension
{
    public TextScaledExtension(string size)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(size);
        Size = size;
    }

    /// <summary>The size as written.</summary>
    public string Size { get; }

    /// <summary>A double for one number, a <see cref="ColumnDefinitions"/> for a list.</summary>
    public object ProvideValue(IServiceProvider? serviceProvider)
    {
        if (!Size.Contains(','))
        {
            return OsPreferences.Scaled(double.Parse(Size, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        var columns = new ColumnDefinitions();
        foreach (var part in Size.Split(',', StringSplitOptions.TrimEntries))
        {
            var width = GridLength.Parse(part);
            columns.Add(new ColumnDefinition(width.IsAbsolute
                ? new GridLength(OsPreferences.Scaled(width.Value), GridUnitType.Pixel)
                : width));
        }
        return columns;
    }
}
