/*
 * Code-behind that builds the kind tip card from its markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessSetKindTip : UserControl
{
    public NewLikenessSetKindTip()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired markup into this control, creating its text blocks and bindings.
    /// </summary>
    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
