/*
 * Code-behind for the wizard's project step: the constructor loads the paired markup, whose
 * bindings to ProjectViewModel supply all behaviour.
 */
namespace DradeDor.Wizard.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

/// <summary>The code-behind for <see cref="ProjectView"/>.</summary>
public partial class ProjectView : UserControl
{
    /// <summary>Initialises a new instance of the <see cref="ProjectView"/> class.</summary>
    public ProjectView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the control tree from the paired markup; without this call the view would have no
    /// content.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
