/*
 * Holds the reading-mode settings for the Settings page's reading row; the constructor rejects
 * null and keeps the object as given.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.Settings;

/// <summary>The reading-mode row of the Settings page.</summary>
public sealed class ReadingModeViewModel : ObservableObject
{
    public ReadingModeViewModel(ReadingModeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Settings = settings;
    }

    public ReadingModeSettings Settings { get; }
}
