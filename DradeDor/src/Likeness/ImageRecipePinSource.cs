/*
 * Collects recipe pins from the chosen-version history, the project-open wizard's live draft and
 * the older wizard's saved draft. It passes them, with the likenesses, the running jobs and the
 * base-model catalogue, to ModelRecipeRetention.PinnedKeys, which produces the final keys.
 */
using DradeDor.Wizard;
using Calletec.Core.ModelChoice;
using Calletec.Core.Project;
using Calletec.Core.Training;
using Calletec.Infrastructure.ModelChoice;

namespace DradeDor.Likeness;

/// <summary>
/// The source of recipe keys the model retention scan must keep: every trained version, the open project's
/// draft, the older wizard's saved draft, the likenesses and the running jobs.
/// </summary>
/// <remarks>
/// <see cref="PinnedRecipeKeys"/> reads every source fresh per call rather than caching the answer, so a
/// newly trained recipe or a changed draft reaches a process that has been open since launch.
/// </remarks>
public sealed class ImageRecipePinSource : IModelRecipePinSource
{
    private readonly Func<IEnumerable<LikenessProject>> _likenesses;
    private readonly Func<IEnumerable<RecipePin>> _runningJobs;
    private readonly IWizardProjectDraft _draft;
    private readonly IDraftStore _drafts;
    private readonly IChosenVersion _chosen;
    private readonly IBaseModelCatalogue _models;

    public ImageRecipePinSource(
        // The likenesses and jobs arrive as DELEGATES rather than already-loaded values, so they are read at
        // the moment the retention scan actually runs and not from a snapshot taken earlier.
        Func<IEnumerable<LikenessProject>> likenesses,
        Func<IEnumerable<RecipePin>> runningJobs,
        IWizardProjectDraft draft,
        IDraftStore drafts,
        IChosenVersion chosen,
        IBaseModelCatalogue models)
    {
        _likenesses = likenesses;
        _runningJobs = runningJobs;
        _draft = draft;
        _drafts = drafts;
        _chosen = chosen;
        _models = models;
    }

    public IEnumerable<string> PinnedRecipeKeys()
    {
        // A null chosen-version service counts as an empty history. The draft argument is null
        // because the live draft is added separately below.
        var pins = ImageRecipePins.Of(null, _chosen?.History ?? [])
            .ToList();

        if (_draft is not null)
            pins.Add(ImageRecipePins.Of(_draft));

        // The OLDER first-run wizard's slot is read separately and MERGED, never ignored: a machine holding
        // both pins the union of their recipes.
        var saved = ImageRecipePins.SavedDraft(_drafts?.Location);
        if (saved is not null)
            pins.Add(saved);

        // Both delegates are invoked here, once per call. The combined pins are resolved against
        // _models by ModelRecipeRetention.PinnedKeys.
        return ModelRecipeRetention.PinnedKeys(
            _likenesses(), _runningJobs(), pins, _models);
    }
}
