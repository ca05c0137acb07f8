/*
 * Loads the markup that binds a tip's heading, lines and optional note.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Onboarding.Views;

public partial class SetupTipCard : UserControl
{
    public SetupTipCard() => InitializeComponent();

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
