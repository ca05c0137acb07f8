/*
 * Builds the consent section by loading its markup when the control is constructed.
 */
namespace DradeDor.Sections.Consent.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class PicturedConsentView : UserControl
{
    public PicturedConsentView() => InitializeComponent();

    /// <summary>
    /// Without this load the control stays empty, since all its children come from the markup.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
