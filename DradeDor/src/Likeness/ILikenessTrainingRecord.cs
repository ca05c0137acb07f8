/*
 * Where a training run finished away from this machine's own passage (a Calletec Cloud run
 * delivered here) is recorded as a trained likeness, so the library and the chosen-version
 * history know it.
 */
namespace DradeDor.Likeness;

/// <summary>Records a finished training's checkpoint as a trained likeness.</summary>
public interface ILikenessTrainingRecord
{
    /// <summary>
    /// Records <paramref name="checkpoint"/> as the trained version of the likeness named
    /// <paramref name="name"/> (null when no name is known), kept in <paramref name="folders"/>.
    /// </summary>
    void RecordTrained(string? name, string checkpoint, string? trigger, IReadOnlyList<string> folders,
        string? descriptor, string? baseModelKey = null, string? recipeKey = null);
}
