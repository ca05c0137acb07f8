/*
 * Code-behind that builds the region badge by loading its XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudRegion.Views;

public partial class CloudRegionBadgeView : UserControl
{
    public CloudRegionBadgeView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
