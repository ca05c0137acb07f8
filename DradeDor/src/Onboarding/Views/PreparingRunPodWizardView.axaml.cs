/*
 * Builds the control by loading its paired markup when constructed; no other behavior.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Onboarding.Views;

public partial class PreparingRunPodWizardView : UserControl
{
    public PreparingRunPodWizardView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
          AvaloniaXamlLoader.Load(this);
    }
}
