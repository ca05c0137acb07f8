/*
 * Code-behind whose only work is loading the paired markup, which renders each picture step as a
 * ledger row.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>
/// Pictures step of the scenes wizard. Each step is a ledger row with an
/// effort bar, the step title and a figure showing its state.
/// </summary>
public partial class ScenesPicturesStepView : UserControl
{
    /// <summary>Parameterless for XAML instantiation and the designer.</summary>
    public ScenesPicturesStepView()
    {
        // Builds the controls declared in the markup; without it the view stays empty and no
        // bindings attach.
        AvaloniaXamlLoader.Load(this);
    }
}
