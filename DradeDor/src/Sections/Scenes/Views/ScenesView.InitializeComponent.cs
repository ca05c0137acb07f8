/*
 * Loads this screen's XAML into the instance; the constructor in the other partial calls it first,
 * before any named control is used.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Styling;

namespace DradeDor.Sections.Scenes.Views {
    /// <summary>
    /// A UserControl to implement the Scenes page
    /// </summary>
    public partial class ScenesView : UserControl
    {
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
