/*
 * The model-choice service over the person's storage arrangement: its state lives in the data
 * root and its recipes under the models folder of the data root chosen now, or of the default
 * install layout before one is chosen. The service for a pair of folders is made once and kept
 * until the chosen data root moves to another pair.
 */
using System.Diagnostics.CodeAnalysis;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.ModelChoice;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Composition;

/// <summary>The <see cref="IModelChoiceService"/> of the current data root.</summary>
internal sealed class DataRootModelChoice(
    Func<DataRootLayout?> state,
    string defaultRoot,
    Func<string, string, IModelChoiceService> createAt) : IModelChoiceService
{
    private readonly Func<DataRootLayout?> _state = state ?? throw new ArgumentNullException(nameof(state));
    private readonly string _defaultRoot = defaultRoot ?? throw new ArgumentNullException(nameof(defaultRoot));
    private readonly Func<string, string, IModelChoiceService> _createAt = createAt ?? throw new ArgumentNullException(nameof(createAt));
    private readonly Lock _gate = new();
    private (string State, string Recipes, IModelChoiceService Service)? _made;

    private IModelChoiceService Current
    {
        get
        {
            var layout = _state();
            var stateDir = layout?.Root ?? _defaultRoot;
            var recipes = layout?.ModelsRoot ?? Path.Combine(_defaultRoot, "models");
            lock (_gate)
            {
                if (_made is not { } made || made.State != stateDir || made.Recipes != recipes)
                {
                    _made = made = (stateDir, recipes, _createAt(stateDir, recipes));
                }
                return made.Service;
            }
        }
    }

    public bool OptedIn => Current.OptedIn;

    public void SetOptedIn(bool optedIn) => Current.SetOptedIn(optedIn);

    public Task<CatalogueCheck> CheckAsync(CancellationToken cancellationToken) => Current.CheckAsync(cancellationToken);

    public FeatureModelChoice GetChoice(string feature) => Current.GetChoice(feature);

    public Task<FeatureModelChoice> FollowRecommendationAsync(
        string feature, IProgress<JobProgress> progress, CancellationToken cancellationToken) =>
        Current.FollowRecommendationAsync(feature, progress, cancellationToken);

    public bool TryResolvePinned(string key, [NotNullWhen(true)] out ModelRecipe? recipe) =>
        Current.TryResolvePinned(key, out recipe);

    public string FolderOf(ModelRecipe recipe) => Current.FolderOf(recipe);

    public IReadOnlyList<ModelRecipe> RemoveUnreferenced(IEnumerable<string> pinnedKeys) =>
        Current.RemoveUnreferenced(pinnedKeys);
}
