/*
 * Code-behind that only loads the frame step's markup: shape, size and style cards.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesFrameStepView : UserControl
{
    public ScenesFrameStepView()
    {
        InitializeComponent();
    }
}
