/*
 * Code-behind for the small machine tile: the constructor loads the markup, then makes the setup
 * tip also open on keyboard focus.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.Machine.Views;

/// <summary>
/// One machine's small card tile, showing its name, memory, status and the
/// load/video readings.
/// </summary>
public partial class MachineSmallCardTile : UserControl
{
    public MachineSmallCardTile()
    {
        // Loads the control tree from the markup, including the focusable host panel and its setup
        // tip tooltip.
        InitializeComponent();
        // The setup tip also opens when the tile gets keyboard focus.
        TileTips.RaiseOnKeyboardFocus(this);
    }
}
