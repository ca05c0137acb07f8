/*
 * Bundles what the choice policy reads for one feature: opt-in, catalogue, shipped and installed
 * recipes, active key, version and GPU memory.
 */
using System;
using System.Collections.Generic;

namespace Calletec.Core.ModelChoice;

public sealed record ModelChoiceInputs(
    string Feature,
    bool OptedIn,
    ModelCatalogue? Catalogue,
    IReadOnlyList<ModelRecipe> Shipped,
    IReadOnlyList<ModelRecipe> Installed,
    string? ActiveKey,
    Version AppVersion,
    int? GpuVramMb)
{
}
