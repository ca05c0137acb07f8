/*
 * A container query whose width bound grows with the text scale: the styles inside apply while
 * the named container is at most MaxWidth (made for text at 100 %) wide.
 */
using Avalonia.Styling;

namespace DradeDor.Themes;

/// <summary>Styles that apply while the named container is at most <see cref="MaxWidth"/> wide, scaled.</summary>
public class TextScaledQuery : ContainerQuery
{
    private double _maxWidth = double.PositiveInfinity;

    /// <summary>The widest, at 100 % text, at which the styles apply.</summary>
    public double MaxWidth
    {
        get => _maxWidth;
        set
        {
            _maxWidth = value;
            Query = StyleQueries.Width(null, StyleQueryComparisonOperator.LessThanOrEquals, OsPreferences.Scaled(value));
        }
    }
}
