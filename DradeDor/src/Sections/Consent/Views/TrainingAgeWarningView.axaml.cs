/*
 * Code-behind that builds the age-check warning view from its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Consent.Views;

public partial class TrainingAgeWarningView : UserControl
{
    public TrainingAgeWarningView()
    {
        // Without this load the control stays empty.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
