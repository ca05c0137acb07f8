/*
 * Builds the control's content from its markup when the page is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudRegion.Views
{
    public partial class CloudNotOfferedView : UserControl
    {
        public CloudNotOfferedView()
        {
            // Without this call the control has no content and its bindings never attach.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
