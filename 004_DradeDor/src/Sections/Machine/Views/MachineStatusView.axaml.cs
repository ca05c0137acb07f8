/*
 * Loads the machine status markup into this control when it is constructed, so its bindings and
 * styles apply.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Machine.Views;

public class MachineStatusView : UserControl
{
    public MachineStatusView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
