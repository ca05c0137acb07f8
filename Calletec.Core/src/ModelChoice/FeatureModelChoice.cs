using System.Collections.Generic;

namespace Calletec.Core.ModelChoice;

// One feature's situation, shaped for a diagnostics surface and for the policy's own tests.
// Detail is not here on purpose: the choice decides what to download, never whether anything
// already on disk is trusted, so a detail string would be a green tick in disguise.
public sealed record FeatureModelChoice(
    string Feature,
    ModelRecipe? Active,
    ModelRecipe? Recommended,
    ModelChoiceStatus Status,
    ModelChoiceHold? Hold = null,
    IReadOnlyList<string>? Problems = null);
