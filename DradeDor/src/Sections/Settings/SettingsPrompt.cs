namespace DradeDor.Sections.Settings;

/// <summary>The question the Settings page has open, if any.</summary>
public enum SettingsPrompt
{
    None,
    RemoveModels,
    RemoveRuntime,
    FetchModels,
    RemovePrevious,
    RestorePrevious,
    ResetMachineSetup,
}
