/*
 * Loads the step row's markup into this control when it is constructed; all layout, styling and
 * bindings are defined in that markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessStepsView : UserControl
{
    public NewLikenessStepsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
