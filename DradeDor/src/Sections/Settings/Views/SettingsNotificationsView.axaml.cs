/*
 * Loads the email alert settings layout; its controls rely on view-model bindings, not code-behind
 * logic.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.Settings.Views;

public partial class SettingsNotificationsView : UserControl
{
    public SettingsNotificationsView()
    {
        InitializeComponent();
    }
}
