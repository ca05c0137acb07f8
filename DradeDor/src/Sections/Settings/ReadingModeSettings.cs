namespace DradeDor.Sections.Settings;

/// <summary>The reading-mode choice the Settings page's reading row stands on.</summary>
public sealed class ReadingModeSettings
{
}
