/*
 * Loads the plain New likeness markup (NewLikenessView.Plain.axaml); all behaviour comes from its
 * bindings to NewLikenessViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.NewLikeness.Views;

/// <summary>The New likeness screen.</summary>
public partial class NewLikenessView : UserControl
{
    public NewLikenessView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
