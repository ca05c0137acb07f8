namespace Calletec.Infrastructure.ModelChoice;

using Jobs;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// What the Models screen and Setup's model step use.
///
/// <para>
/// Its own service rather than a piece of <c>ModelService</c>, for the same reason
/// <c>SignInService</c> stands apart from the machine's licence state: the two answer to
/// different principals. <c>ModelService</c> is about what this build would render with.
/// This one asks, and is answered by, the person using it — so it needs none of the guards
/// there, and must not have them: the Models screen works whether or not a licence exists,
/// and reports as owned what it owns rather than refusing to.
/// </para>
/// </summary>
public interface IModelChoiceService
{
    /// <summary>Whether the person using this machine has asked to be told about newer models.</summary>
    bool OptedIn { get; }

    /// <summary>Records the choice. Turning it off never removes a model — that takes another act.</summary>
    void SetOptedIn(bool optedIn);

    /// <summary>
    /// Reads the catalogue, keeping whatever was shown before when the read fails.
    /// </summary>
    Task<CatalogueCheck> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The person's current choice for a feature, held together with whether there is an
    /// admissible offer — which is what the card's wording turns on.
    /// </summary>
    Core.ModelChoice.FeatureModelChoice GetChoice(string feature);

    /// <summary>
    /// Fetches the named feature's admissible recipe onto this computer and names the
    /// result pinned — the "adopt it" path that makes an update durable for the person
    /// asking.
    ///
    /// A second model for the same feature, never a replacement: the previous pins and
    /// their files are untouched, and removing them later — which checks for other
    /// references first — stays the person's unconditional act. Never begun without a
    /// live catalogue this very check read.
    /// </summary>
    Task<Core.ModelChoice.FeatureModelChoice> FollowRecommendationAsync(
        string feature,
        IProgress<JobProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Resolves a pinned key to its recipe, or returns false when no pin carries it.
    ///
    /// The bundled selection splits its concatenated keys back out one at a time and
    /// asks here, rather than resolving the whole string at once: <c>;</c> already separates
    /// models within a feature and <c>,</c> already separates components within a model, so
    /// reusing the same concatenation family for two more nested levels would be ambiguous
    /// to read back out.
    /// </summary>
    bool TryResolvePinned(string key, [NotNullWhen(true)] out Core.ModelChoice.ModelRecipe? recipe);

    /// <summary>
    /// Where this recipe's files live under the models root.
    /// A different revision is a different folder, which is what lets
    /// two pins of the same model sit side by side.
    /// </summary>
    string FolderOf(Core.ModelChoice.ModelRecipe recipe);

    /// <summary>
    /// Removes every pinned recipe no longer in <paramref name="pinnedKeys"/> and no
    /// longer referenced anywhere, returning whichever actually had no references left.
    /// </summary>
    IReadOnlyList<Core.ModelChoice.ModelRecipe> RemoveUnreferenced(IEnumerable<string> pinnedKeys);
}
