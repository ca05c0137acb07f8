/*
 * Code-behind for the step strip: the constructor loads the matching XAML, which renders one jump
 * button per item in Steps.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using DradeDor.Themes;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesStepsView : UserControl
{
    public ScenesStepsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Without this load the control has no content, so the step list never appears.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
