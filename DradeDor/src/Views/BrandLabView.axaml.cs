/*
 * Code-behind for the specimen view: the constructor only loads the paired markup, which declares
 * every control and style reference.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Views;

/// <summary>
/// Brand Lab — the open design-system specimen: Palette, Ceremony &amp; signals,
/// and the night controls (buttons, text inputs, checkboxes, list, tabs, tooltip).
/// Every color and type style is bound as a resource key;
/// the literal values live only in Theme/*.axaml.
/// </summary>
public partial class BrandLabView : UserControl
{
    public BrandLabView()
    {
        // Without this load the control would stay empty, since its content is declared only in
        // the markup.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
