/*
 * Collects the recipe keys that installed products still pin, and drives removal of the rest
 * through the model-choice service. PinnedKeys merges every source's keys into one ordinal set.
 * RemoveUnreferenced calls it first and passes that set to the service's own RemoveUnreferenced,
 * or stops if any source failed to read.
 */
using Calletec.Core.ModelChoice;

namespace Calletec.Infrastructure.ModelChoice;

/// <summary>
/// Gathering what is pinned across every source, and removing what no longer is — done in one
/// place so an absent product is skipped the same way everywhere and a read failure narrows
/// nothing the tool may remove.
/// </summary>
public static class ModelRecipePinSources
{
    /// <summary>
    /// The distinct recipe keys pinned by any of the given products. Absent places contribute
    /// nothing, and a source that cannot be read throws: the caller must decide what an
    /// incomplete reading permits, which for removal is to permit nothing.
    /// </summary>
    public static IReadOnlySet<string> PinnedKeys(IEnumerable<IModelRecipePinSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var pinned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in sources)
            foreach (var key in source.PinnedRecipeKeys())
                if (!string.IsNullOrWhiteSpace(key))
                    pinned.Add(key.Trim());
        return pinned;
    }

    /// <summary>
    /// Removes every installed recipe no pinning product still references, gathering the pins
    /// itself. Runs only when every source could be read: a source that cannot be read names
    /// an unknown pin, and removing around one could delete a model it still uses, so such a
    /// run changes nothing.
    /// </summary>
    public static IReadOnlyList<ModelRecipe> RemoveUnreferenced(this IModelChoiceService modelChoice,
        IEnumerable<IModelRecipePinSource> sources)
    {
        ArgumentNullException.ThrowIfNull(modelChoice);
        IReadOnlySet<string> pinned;
        try
        {
            pinned = PinnedKeys(sources);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // Only read and JSON failures become an empty result; other exceptions still
            // propagate.
            return [];
        }
        return modelChoice.RemoveUnreferenced(pinned);
    }
}
