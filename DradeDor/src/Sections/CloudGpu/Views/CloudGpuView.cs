/*
 * Code-behind for a user control whose constructor only loads its markup through
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace DradeDor.Sections.CloudGpu.Views;

public partial class CloudGpuView : UserControl
{
    public CloudGpuView()
    {
        InitializeComponent();
    }
}
