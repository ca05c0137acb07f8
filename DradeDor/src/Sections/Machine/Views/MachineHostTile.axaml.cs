/*
 * Loads the tile's markup, then hands the control to TileTips.RaiseOnKeyboardFocus.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.Machine.Views;

public partial class MachineHostTile : UserControl
{
    public MachineHostTile()
    {
        InitializeComponent();
        TileTips.RaiseOnKeyboardFocus(this);
    }
}
