/*
 * Code-behind for the setup-step tile: building the control loads its XAML layout, and everything
 * the tile displays then comes from bindings against the data context the host assigns.
 */
using Avalonia.Controls;

namespace DradeDor.Onboarding.Views;

/// <summary>
/// The setup-step tile: the step's path and status, its title, the detail
/// line with a choice box for changing the step, an optional note, the
/// gauge and the words of the Enter action. The host panel is focusable and
/// shows the step's setup card as its tooltip.
/// </summary>
public partial class MachineTileView : UserControl
{
    // XAML-declared members are assigned by the generated initialiser.
#pragma warning disable CS8618
    public MachineTileView()
#pragma warning restore CS8618
    {
        // Loads the markup and assigns named elements such as PART_TileNote, so it must run before
        // any code reads them.
        InitializeComponent();
    }
}
