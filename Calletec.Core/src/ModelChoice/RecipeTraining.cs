/*
 * Produces training settings for a preset. For no recipe or the shipped one it returns the
 * preset's seed unchanged; otherwise it hands the seed to the recipe's family to adjust.
 */
using Calletec.Core.Common;
using Calletec.Core.ModelChoice;
using Calletec.Core.Training;

namespace Calletec.Core.ModelChoice;

/// <summary>
/// The one pure question: a TrainingSettings seed with
/// <paramref name="recipe"/>'s settings applied where the family says so.
/// No recipe, or the shipped recipe, answers <see cref="TrainingSettings.ForPreset"/>
/// unchanged, so applying a recipe never perturbs the shipped one. Any other recipe
/// asks the family that declares it (ModelFamilies.TryGet).
/// </summary>
public static class RecipeTraining
{
    public static TrainingSettings ForPreset(TrainingPreset preset, ModelRecipe? recipe, ModelFamilies families)
    {
        ArgumentNullException.ThrowIfNull(families);
        var seed = TrainingSettings.ForPreset(preset);
        if (recipe is null || recipe.Shipped)
        {
            return seed;
        }

        // Only a Krea2ModelFamily can apply a recipe. A family that is found but is of another
        // type throws the same ArgumentException as a family that is not found.
        if (!families.TryGet(recipe.Family, out var family) || family is not Krea2ModelFamily krea)
        {
            throw new ArgumentException(
                $"Recipe '{recipe.Key}' names family '{recipe.Family}', which has no training settings in this build.",
                nameof(recipe));
        }

        return krea.ApplyTo(seed, recipe);
    }
}
