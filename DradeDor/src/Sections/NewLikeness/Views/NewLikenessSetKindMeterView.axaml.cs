/*
 * Code-behind whose constructor loads the paired markup, building the panel's controls and
 * bindings.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessSetKindMeterView : UserControl
{
    public NewLikenessSetKindMeterView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
