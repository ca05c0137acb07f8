/*
 * Code-behind that only loads the markup for the cloud first-run screen.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace DradeDor.Sections.CloudRegion.Views;

public partial class CloudFirstUseView : UserControl
{
    public CloudFirstUseView()
    {
        InitializeComponent();
    }
}
