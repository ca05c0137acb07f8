namespace DradeDor.Sections.Settings;

/// <summary>How a screen brings the Settings page forward, plain or opened on a named tools gap.</summary>
public interface ISettingsSurface
{
    /// <summary>Shows the Settings page.</summary>
    void Show();

    /// <summary>Shows the Settings page opened on the gap that stopped the work, with its scoped repair.</summary>
    void Show(NamedToolsGap gap, NamedToolsGapOrigin origin);
}
