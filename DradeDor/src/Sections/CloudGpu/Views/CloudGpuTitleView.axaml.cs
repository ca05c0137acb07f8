/*
 * Code-behind that loads the view's XAML markup; the dot's colour and the word's text come from
 * bindings to the status view model.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>
/// The CloudGpu title-bar compact trailing — a state dot
/// (diameter 8, <c>.stateDot</c>) + a <see cref="TextBlock"/>
/// <c>.stateWord</c>. The trailing's visibility, text and automation
/// name come from the bound status, so UI automation can discover the
/// region without grepping pixels.
/// </summary>
public partial class CloudGpuTitleView : UserControl
{
    public CloudGpuTitleView()
    {
        // The StatusState, StatusDot and StatusWord elements exist only after this markup load.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
