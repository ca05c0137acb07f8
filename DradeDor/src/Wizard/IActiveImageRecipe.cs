/*
 * Where the draft takes its image recipe from: the recipe in force for a base model and the one a
 * recorded key names. ShippedImageRecipe knows only what the build carries; ModelChoiceImageRecipe
 * also resolves the recipes the person pinned through the model choice service.
 */
using Calletec.Core.ModelChoice;
using Calletec.Core.Training;
using Calletec.Infrastructure.ModelChoice;

namespace DradeDor.Wizard;

/// <summary>The image recipe a draft trains with.</summary>
public interface IActiveImageRecipe
{
    /// <summary>The recipe in force for <paramref name="baseModel"/>.</summary>
    public ModelRecipe RecipeFor(IBaseModelProfile baseModel);

    /// <summary>The recipe <paramref name="key"/> names for <paramref name="baseModel"/>, or null.</summary>
    public ModelRecipe? RecipeNamed(string key, IBaseModelProfile baseModel);
}

/// <summary>The recipe the build ships for each base model, and nothing else.</summary>
public sealed class ShippedImageRecipe : IActiveImageRecipe
{
    public static ShippedImageRecipe Instance { get; } = new();

    private ShippedImageRecipe() { }

    public ModelRecipe RecipeFor(IBaseModelProfile baseModel) => ShippedModelChoice.Recipes(baseModel)[0];

    public ModelRecipe? RecipeNamed(string key, IBaseModelProfile baseModel) =>
        string.Equals(key, ImageRecipeKeys.ShippedKey(baseModel), StringComparison.Ordinal) ? RecipeFor(baseModel) : null;
}

/// <summary>The image recipe the person chose through model choice, else the shipped one.</summary>
public sealed class ModelChoiceImageRecipe : IActiveImageRecipe
{
    private readonly IModelChoiceService _choices;

    public ModelChoiceImageRecipe(IModelChoiceService choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        _choices = choices;
    }

    public ModelRecipe RecipeFor(IBaseModelProfile baseModel) =>
        _choices.GetChoice(ModelFeatures.Image).Active ?? ShippedImageRecipe.Instance.RecipeFor(baseModel);

    public ModelRecipe? RecipeNamed(string key, IBaseModelProfile baseModel) =>
        ShippedImageRecipe.Instance.RecipeNamed(key, baseModel)
        ?? (_choices.TryResolvePinned(key, out var recipe) ? recipe : null);
}
