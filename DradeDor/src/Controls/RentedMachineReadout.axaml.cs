/*
 * Code-behind for the rented-machine card: the constructor loads the paired markup, which builds
 * every child and binding.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Controls;

/// <summary>
/// Minimal "this machine is being used right now, on a card, in this
/// data centre" card. Two-column figure grid using <c>figure</c> and
/// <c>rowLabel</c> text classes.
/// </summary>
public sealed partial class RentedMachineReadout : UserControl
{
    public RentedMachineReadout()
    {
        // Without this call the card has no children and shows nothing.
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
