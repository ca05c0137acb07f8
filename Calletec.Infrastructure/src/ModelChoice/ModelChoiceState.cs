using Calletec.Core.ModelChoice;

namespace Calletec.Infrastructure.ModelChoice;

/// <summary>
/// What the model choice service holds between runs, kept in one place so the service, the
/// CLI and the store read exactly the same thing.
/// </summary>
/// <param name="OptedIn">
/// Whether the background check is switched on. It is off until the user turns it on — the
/// default Calletec assumes until told otherwise.
/// </param>
/// <param name="HighestSequence">
/// The highest catalogue sequence this Calletec has ever accepted. Kept apart from the
/// catalogue body itself so a refusal, or a store that cannot be written, never makes a
/// genuine catalogue look like a rollback.
/// </param>
/// <param name="Active">Which recipe each family uses, keyed by family id.</param>
/// <param name="Installed">
/// The recipes whose files are on disk and verified — the only ones safe to delete when
/// they are no longer referenced.
/// </param>
/// <param name="Catalogue">The signed catalogue as provided, or null when there is none.</param>
public sealed record ModelChoiceState(
    bool OptedIn,
    long HighestSequence,
    IReadOnlyDictionary<string, string> Active,
    IReadOnlyList<ModelRecipe> Installed,
    SignedCatalogue? Catalogue)
{
    /// <summary>The state of a fresh install: nothing chosen, nothing installed, nothing provided.</summary>
    public static ModelChoiceState Empty { get; } = new(
        OptedIn: false,
        HighestSequence: 0,
        Active: new Dictionary<string, string>(StringComparer.Ordinal),
        Installed: Array.Empty<ModelRecipe>(),
        Catalogue: null);

    /// <summary>
    /// Recipes removed on purpose and marked so the user's Organiser stops offering them back.
    /// The files are gone; the recipe is kept only so "Use the recommended default" is not
    /// silently overridden. Empty unless set.
    /// </summary>
    public IReadOnlyList<ModelRecipe> Undeleted { get; init; } = Array.Empty<ModelRecipe>();
}
