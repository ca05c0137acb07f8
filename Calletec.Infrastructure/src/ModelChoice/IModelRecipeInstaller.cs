namespace Calletec.Infrastructure.ModelChoice;

using Core.ModelChoice;
using Jobs;
using Models;

/// <summary>
/// Pins one <see cref="ModelRecipe"/> as a local artifact: fetches each
/// of its weight files, verifies every one against that recipe's own published hash and
/// length — never a value merely echoed back or reported as given by the very source being
/// checked — and records the result unless it cancelled.
///
/// An interface rather than a concrete class wired directly into <see cref="ModelChoiceService"/>,
/// for the same reason every other external boundary in the main process is one
/// (<see cref="IModelCatalogueSource"/>, <see cref="IDownloadTransport"/>): a test can drive
/// the full install-and-pin path without generating multi-gigabyte weight files.
/// </summary>
public interface IModelRecipeInstaller
{
    /// <summary>
    /// The folder this recipe's files live under, relative to the models root.
    /// A different revision is a different folder, which is what lets
    /// two pins of the same model sit side by side.
    /// </summary>
    string FolderOf(ModelRecipe recipe);

    /// <summary>
    /// Fetches and verifies every weight file <paramref name="recipe"/> names, resuming
    /// anything already present intact the way every other model fetch in this project
    /// already does. Never saves a file this project did not fetch itself
    /// whole and has not proven, and records the recipe pinned only once every file is in
    /// place — so a cancelled or failed download leaves nothing to be misread later as a
    /// real pinned recipe.
    /// </summary>
    Task InstallAsync(ModelRecipe recipe, IProgress<JobProgress> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Removes <paramref name="recipe"/>'s own folder, then drops it from the local pin
    /// record's listing.
    /// </summary>
    void Remove(ModelRecipe recipe);
}

/// <summary>
/// Where the pinned-model record lives.
///
/// The one method is what the removal housekeeping needs and what nothing else takes: which
/// pins exist is a different question from which one a feature has chosen, and asking the one
/// would let "keep what I am using" quietly answer for "keep everything that was ever pinned".
/// </summary>
public interface IModelRecipePinSource
{
    /// <summary>Every pinned recipe key — the per-feature choices and the pieces they bundle.</summary>
    IEnumerable<string> PinnedRecipeKeys();
}
