using Avalonia.Controls;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>The Calletec Cloud tiers as quality against speed.</summary>
public partial class CalletecCloudQualitySpeedView : UserControl
{
    public CalletecCloudQualitySpeedView()
    {
        InitializeComponent();
    }
}
