/*
 * The header row of a machine reading or tile: its name first, then what stands beside it (a note,
 * a status), side by side while they fit and wrapped beneath the name when they do not.
 */
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Sections.Machine.Views;

/// <summary>A header row that keeps its parts on one line while they fit and wraps them when not.</summary>
public sealed class ReadingHeaderPanel : WrapPanel
{
    /// <summary>The room between parts on one line.</summary>
    public double ColumnSpacing
    {
        get => ItemSpacing;
        set => ItemSpacing = value;
    }

    /// <summary>The room between wrapped lines.</summary>
    public double RowSpacing
    {
        get => LineSpacing;
        set => LineSpacing = value;
    }
}
