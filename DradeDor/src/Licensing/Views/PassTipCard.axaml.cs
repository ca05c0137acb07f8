/*
 * Builds the tip card by loading its paired XAML layout on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Licensing.Views;

public partial class PassTipCard : UserControl
{
    public PassTipCard()
    {
        // Without this call the card has no content.
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
