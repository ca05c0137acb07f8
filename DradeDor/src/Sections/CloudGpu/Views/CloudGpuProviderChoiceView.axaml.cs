using Avalonia.Controls;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>Which cloud provider rented runs use.</summary>
public partial class CloudGpuProviderChoiceView : UserControl
{
    public CloudGpuProviderChoiceView()
    {
        InitializeComponent();
    }
}
