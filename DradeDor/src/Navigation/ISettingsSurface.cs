/*
 * Opens Settings from a screen that has no way to it of its own; the shell implements it.
 */
using DradeDor.Sections.Settings;

namespace DradeDor.Navigation;

/// <summary>Brings the Settings screen forward.</summary>
public interface ISettingsSurface
{
    /// <summary>Shows Settings.</summary>
    void Show();

    /// <summary>Shows Settings at the tools gap <paramref name="gap"/>, saying where it was met.</summary>
    void Show(NamedToolsGap gap, NamedToolsGapOrigin origin);
}
