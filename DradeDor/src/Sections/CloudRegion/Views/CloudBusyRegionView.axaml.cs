/*
 * Code-behind that loads this control's XAML markup when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudRegion.Views;

public partial class CloudBusyRegionView : UserControl
{
    public CloudBusyRegionView()
    {
        // Builds the control tree from markup; without it the view stays empty.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
