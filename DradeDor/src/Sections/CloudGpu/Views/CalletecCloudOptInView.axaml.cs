/*
 * Code-behind whose constructor only loads the markup; the switch and the wait notice take their
 * state entirely from bindings to the view model.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Calletec.Core;
using Calletec.Runtime;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>
/// The EU-only toggle of the cloud opt-in.
/// </summary>
public partial class CalletecCloudOptInView : UserControl
{
    public CalletecCloudOptInView()
    {
        InitializeComponent();
    }
}
