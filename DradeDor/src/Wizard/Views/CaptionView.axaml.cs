/*
 * Loads the paired XAML markup at construction; all behaviour comes from its compiled bindings.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Wizard.Views;

/// <summary>
/// Prompts for caption text and style, then edits the generated caption list
/// inline so each row remains tied to its image preview.
/// </summary>
public partial class CaptionView : UserControl
{
    public CaptionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Without this load the view shows no content.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
