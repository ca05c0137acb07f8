/*
 * Collects every recipe key that cleanup must keep. Likenesses are first turned into pins, then
 * read in one pass along with the running-job and record pins. A pin with a recorded key keeps
 * that key. Otherwise it keeps the shipped key of its named model, or of the catalogue head when
 * it names none.
 */
using Calletec.Core.ModelChoice;
using Calletec.Core.Project;
using Calletec.Core.Training;

namespace Calletec.Core.ModelChoice;

/// <summary>
/// A pin: the two fields a project, a running job and a record carry that the
/// retention rule reads.
/// </summary>
public sealed record RecipePin(string? BaseModelKey, string? ModelRecipeKey)
{
    public static RecipePin Of(LikenessProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return new RecipePin(project.BaseModelKey, project.ModelRecipeKey);
    }
}

/// <summary>
/// Which model recipes must survive cleanup: a recipe still named by a project,
/// a running job or a record must not be deleted.
/// </summary>
public static class ModelRecipeRetention
{
    /// <summary>
    /// Every model recipe key still named by something a cleanup must not strand:
    /// every likeness, every running job and every record. A pinned recipe key is kept
    /// as named; a key-less pin is the shipped identity of its model
    /// (<see cref="ImageRecipeKeys.ShippedKey" />), or of the catalogue's head when the
    /// pin names no model.
    /// </summary>
    public static IReadOnlySet<string> PinnedKeys(
        IEnumerable<LikenessProject> likenesses,
        IEnumerable<RecipePin> runningJobs,
        IEnumerable<RecipePin> records,
        IBaseModelCatalogue models)
    {
        ArgumentNullException.ThrowIfNull(likenesses);
        ArgumentNullException.ThrowIfNull(runningJobs);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(models);

        // The set compares ordinally, so duplicate keys collapse but keys that differ only in case
        // are both kept.
        var pinned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pin in likenesses.Select(RecipePin.Of).Concat(runningJobs).Concat(records))
        {
            if (!string.IsNullOrWhiteSpace(pin.ModelRecipeKey))
            {
                // Trimmed the same way ImageRecipeKeys.PinnedKey trims, so both produce the same
                // key for the same pin.
                pinned.Add(pin.ModelRecipeKey!.Trim());
                continue;
            }

            // The named model is looked up by exact ordinal key match in the profile list, not
            // resolved through the catalogue.
            var profile = string.IsNullOrWhiteSpace(pin.BaseModelKey)
                ? models.Head
                : models.Profiles.FirstOrDefault(p => string.Equals(p.Key, pin.BaseModelKey, StringComparison.Ordinal));
            // A pin naming a model absent from the catalogue, or a missing head, adds no key at
            // all.
            if (profile is not null)
            {
                pinned.Add(ImageRecipeKeys.ShippedKey(profile));
            }
        }

        return pinned;
    }
}
