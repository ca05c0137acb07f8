using Calletec.Core.Analysis;

namespace DradeDor.Wizard.Steps;

/// <summary>
/// One tab over a verdict catalogue: its title, what it covers, and the sentence shown above its grid.
/// </summary>
/// <param name="Label">The catalogue's tab title.</param>
/// <param name="Scope">What the tab covers.</param>
/// <param name="Description">One sentence above the grid — the tab is self-explaining.</param>
public sealed record ValidateVerdictTab(string Label, ValidateVerdictScope Scope, string Description);
