/*
 * Loads the machine status markup into this control when it is constructed, so its bindings and
 * styles apply.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Machine.Views;

public partial class MachineStatusView : UserControl
{
    public MachineStatusView()
    {
        InitializeComponent();
    }
}
