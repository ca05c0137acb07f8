/*
 * Loads the markup, where two overlaid content hosts show the session or final content according
 * to their bound visibility flags.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Ceremony.Passage.Views;

// The passage's shell: shows either the session content or the final
// content, as the bound state decides.
public partial class PassageHostView : UserControl
{
    public PassageHostView() { InitializeComponent(); }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
