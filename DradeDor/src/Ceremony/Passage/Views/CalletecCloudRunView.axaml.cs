/*
 * Code-behind that builds the control from its XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Ceremony.Passage.Views;

public partial class CalletecCloudRunView : UserControl
{
    public CalletecCloudRunView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs AvaloniaXamlLoader on this instance, creating the markup's child controls.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
