namespace DradeDor.Sections.Settings;

/// <summary>Where a named tools gap was met: the page the repair returns to.</summary>
public enum NamedToolsGapOrigin
{
    /// <summary>A run that stopped on the gap.</summary>
    StoppedRun,

    /// <summary>A scene that could not render for it.</summary>
    Scene,
}
