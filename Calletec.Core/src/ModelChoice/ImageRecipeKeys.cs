/*
 * Decides a likeness's recipe key: a recorded key wins, and otherwise the key is the base model's
 * key plus a shipped suffix. The project overload resolves the pinned model through the catalogue
 * for training before falling back. The refusal helpers build, and later recognise, the message
 * shown when a key is unknown to this build.
 */
using Calletec.Core.Project;
using Calletec.Core.Training;

namespace Calletec.Core.ModelChoice;

/// <summary>
/// What recipe a job follows when it names none. Every consumer shares this one
/// definition of a likeness's recipe identity.
/// </summary>
public static class ImageRecipeKeys
{
    public const string ShippedSuffix = "-shipped";

    /// <summary>The shipped model's own recipe key. Takes the model rather than a fixed
    /// head because a model's weights are its own.</summary>
    public static string ShippedKey(IBaseModelProfile baseModel)
    {
        ArgumentNullException.ThrowIfNull(baseModel);
        // A model whose Key is "base" yields "base-shipped". The suffix is appended without
        // checking whether the key already ends with it.
        return baseModel.Key + ShippedSuffix;
    }

    /// <summary>
    /// A likeness's pinned recipe key: what it recorded when one was recorded, the
    /// shipped identity of the model it is used with when it was not.
    /// </summary>
    public static string PinnedKey(string? recordedKey, IBaseModelProfile baseModel)
    {
        if (!string.IsNullOrWhiteSpace(recordedKey))
        {
            // Whitespace around a recorded key is dropped, so " k " and "k" name one recipe, and a
            // blank recorded key counts as none.
            return recordedKey.Trim();
        }

        return ShippedKey(baseModel);
    }

    /// <summary>
    /// This likeness's pinned recipe key: the recorded key when one was recorded, else
    /// the shipped identity of the model the likeness pinned, resolved for
    /// <see cref="BaseModelUse.Training"/>.
    /// </summary>
    public static string PinnedKey(LikenessProject project, IBaseModelCatalogue models)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(models);
        // The catalogue is asked to resolve the model before the recorded key is checked, so
        // Resolve runs even when the recorded key will be returned.
        var pinned = models.Resolve(project.BaseModelKey, BaseModelUse.Training);
        return PinnedKey(project.ModelRecipeKey, pinned);
    }

    /// <summary>The refusal message for a recipe key this build does not know. The
    /// consequence sentence depends on whether the likeness was to be rendered or
    /// trained.</summary>
    public static string RefusalMessage(string key, BaseModelUse use)
    {
        // Any use other than Rendering gets the training sentence.
        var consequence = use == BaseModelUse.Rendering
            ? RenderingConsequence
            : TrainingConsequence;
        return "This likeness was made with a model this copy of Calletec does not have ('" + key + "'). " + consequence;
    }

    /// <summary>
    /// This must stay equal to the opening of the text RefusalMessage builds. If the two drift
    /// apart, IsRefusalMessage stops recognising refusals.
    /// </summary>
    private const string RefusalPrefix = "This likeness was made with a model this copy of Calletec does not have (";

    private const string TrainingConsequence = "Training it with a different model would produce a likeness that is not the one this project describes, so nothing has been changed.";

    private const string RenderingConsequence = "Rendering it through a different model would produce a picture of something other than this likeness, so nothing has been made.";

    /// <summary>
    /// Whether <paramref name="message"/> is a recipe-identity refusal as
    /// <see cref="RefusalMessage"/> words it. Prefix-matched, not matched to the exact text.
    /// </summary>
    public static bool IsRefusalMessage(string message)
        => message is not null && message.StartsWith(RefusalPrefix, StringComparison.Ordinal);
}
