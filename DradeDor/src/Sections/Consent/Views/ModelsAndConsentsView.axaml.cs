/*
 * Code-behind for the consent register view; its only work is loading the paired markup, which
 * holds all layout and bindings, into the control.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Consent.Views;

/// <summary>
/// Settings "Models and consents" section: a persistent register of
/// likenesses and the consent each carries, hosted as a disclosure in a
/// Settings row.
///
/// The disclosure is a table of likenesses with the person pictured, their
/// consent and where each was trained; a row whose consent can be withdrawn
/// offers a button for it. Its appearance comes from the theme's shared
/// resources; everything literal here is layout.
/// </summary>
public partial class ModelsAndConsentsView : UserControl
{
    public ModelsAndConsentsView()
    {
        // Loading in the constructor builds the visual tree before the control is attached and
        // bound.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
