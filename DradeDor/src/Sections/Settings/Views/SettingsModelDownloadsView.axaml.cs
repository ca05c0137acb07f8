/*
 * Code-behind that builds this control by loading its paired XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Settings.Views {
    public partial class SettingsModelDownloadsView : UserControl {
        public SettingsModelDownloadsView() {
            // Named child controls and bindings from the markup exist only after this call.
            this.InitializeComponent();
        }

        private void InitializeComponent() {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
