/*
 * The shell's way to Settings for screens that have none of their own; a tools gap is handed to the
 * Settings page before it is shown, so it opens on that gap.
 */
using DradeDor.Navigation;
using DradeDor.Sections.Settings;

namespace DradeDor.Sections.Work;

/// <summary>Shows the footer's Settings tab, at a tools gap when one is given.</summary>
internal sealed class WorkShellSettingsSurface(WorkShellViewModel shell, SettingsViewModel settings) : ISettingsSurface
{
    public void Show() => shell.Show("settings");

    public void Show(NamedToolsGap gap, NamedToolsGapOrigin origin)
    {
        settings.ReceiveNamedToolsGap(gap, origin);
        shell.Show("settings");
    }
}
