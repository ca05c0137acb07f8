/*
 * Loads this control's XAML layout and bindings whenever a new view is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Onboarding.Views;

public partial class RuntimeInstallView : UserControl
{
    public RuntimeInstallView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
