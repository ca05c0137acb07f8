namespace DradeDor.Wizard.Steps;

/// <summary>
/// One output tab and what it means for the kept set: its label, whether it
/// keeps, and the plain-words description shown above the strip.
/// </summary>
public sealed record ValidateKeptTab(string Label, bool? Kept, string Description);

/// <summary>
/// One sort-mode sub-tab under Sort ("by seed" / "by checkpoint"). These select
/// a presentation of the same ordered attempt list.
/// </summary>
public sealed record ValidateSortOption(string Label, ValidateSortMode Mode);
