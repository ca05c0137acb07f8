/*
 * Code-behind for the machine card tile. It loads the tile's markup and registers the IsCompact
 * flag. It also exposes static converters that turn that flag into sizes. The markup binds each
 * size to the enclosing tile's IsCompact through one of these converters, so setting that one
 * property switches every size at once and also hides heat and power. Each converter picks between
 * a paired wide and compact constant, so any new size should follow the same pattern.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Machine.Views;

/// <summary>
/// A machine card in the tile language: quiet name + memory, status, a big load figure with its load line,
/// and the video, heat and power readings beside it.
/// </summary>
public partial class MachineCardTile : UserControl
{
    /// <summary>The load line's height on the wide card.</summary>
    public const double WideLineHeight = 36;
    /// <summary>The load line's height on the compact card.</summary>
    public const double CompactLineHeight = 28;
    /// <summary>The big figure's minimum width on the wide card.</summary>
    public const double WideFigureWidth = 88;
    /// <summary>Compact figure column width.</summary>
    public const double CompactFigureWidth = 60;
    /// <summary>Card width above which the readings sit side by side on one row.</summary>
    public const double WideOneRowFrom = 768;
    /// <summary>One-row threshold on the compact card.</summary>
    public const double CompactOneRowFrom = 240;
    /// <summary>Column gap between readings on the wide card.</summary>
    public const double WideReadingSpacing = 24;
    /// <summary>Compact column gap.</summary>
    public const double CompactReadingSpacing = 16;
    /// <summary>The Load column's share of the one row while the card is wide.</summary>
    public const double WideLoadWeight = 1.25;

    /// <summary>
    /// The compact card: the smaller figure and line, heat and power hidden.
    /// </summary>
    public static readonly StyledProperty<bool> IsCompactProperty =
        AvaloniaProperty.Register<MachineCardTile, bool>(nameof(IsCompact));

    /// <summary>The line band's height: 36 wide, 28 compact.</summary>
    public static FuncValueConverter<bool, double> LineHeightFor { get; } =
        new(compact => compact ? CompactLineHeight : WideLineHeight);

    public MachineCardTile()
    {
        // Loads the markup first, so the tile's content already exists when the next call receives
        // this tile.
        InitializeComponent();
        TileTips.RaiseOnKeyboardFocus(this);
    }

    /// <summary>Whether this tile is the compact Machine card.</summary>
    public bool IsCompact
    {
        // The property is registered without a default, so it reads false and a tile is wide until
        // something sets it.
        get => GetValue(IsCompactProperty);
        // Setting true flips every bound size together: for example, the line height goes from 36
        // to 28, the figure width from 88 to 60, the reading spacing from 24 to 16, the Load
        // weight from 1.25 to 1, and the one-row threshold from 768 to 240.
        set => SetValue(IsCompactProperty, value);
    }

    /// <summary>
    /// Fills this control from the markup compiled for this class.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// The big figure's minimum width — 88 wide, 60 compact. Bound to the figure's <c>MinWidth</c>.
    /// </summary>
    public static FuncValueConverter<bool, double> FigureWidthFor { get; } =
        new(compact => compact ? CompactFigureWidth : WideFigureWidth);

    /// <summary>The Machine card's reading row spacing, converted at the tile boundary.</summary>
    public static FuncValueConverter<bool, double> ColumnSpacingFor { get; } =
        new(compact => compact ? CompactReadingSpacing : WideReadingSpacing);

    /// <summary>The Load column's weight: wider on the wide card, even on the compact one.</summary>
    public static FuncValueConverter<bool, double> FirstWeightFor { get; } =
        new(compact => compact ? 1 : WideLoadWeight);

    /// <summary>The card width from which the readings sit on one row.</summary>
    public static FuncValueConverter<bool, double> OneRowFromFor { get; } =
        new(compact => compact ? CompactOneRowFrom : WideOneRowFrom);
}
