/*
 * Loads the settings page layout; the named controls come from the markup's generated part.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using DradeDor.Controls;
using DradeDor.Onboarding.Views;

namespace DradeDor.Sections.Settings.Views {
    public partial class SettingsView : UserControl {
        private static readonly string[] QualityHelpNames = [
            "PicturesFeatureRowQualityHelp",
            "VoiceFeatureRowQualityHelp",
        ];

        public SettingsView() {
            InitializeComponent();
        }
    }
}
