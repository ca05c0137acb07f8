/*
 * Code-behind that only loads the pane beside the scene box: the likeness, the frame and the
 * scene as chosen so far.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesPicturePane : UserControl
{
    public ScenesPicturePane()
    {
        InitializeComponent();
    }
}
