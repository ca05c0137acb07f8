/*
 * Code-behind for the welcome consent screen, whose constructor builds the control from its paired
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Onboarding.Views;

/// <summary>
/// The welcome screen: promise first, formality second.
///
/// On widths that can hold both, the promise takes the 0.85 fraction and
/// the formality follows the default definition. On narrower widths the
/// promise is hidden and the formality takes the full width.
/// </summary>
public partial class WelcomeConsentView : UserControl
{
    public WelcomeConsentView() => InitializeComponent();

    /// <summary>
    /// Populates this control from the markup, creating its styles, panes and bindings; without
    /// this call the view stays empty.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
