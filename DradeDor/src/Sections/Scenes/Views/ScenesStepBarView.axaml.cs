/*
 * Code-behind that builds the scene step's footer bar from its markup.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesStepBarView : UserControl
{
    public ScenesStepBarView()
    {
        // Named controls such as RenderButton exist only after this call.
        InitializeComponent();
    }
}
