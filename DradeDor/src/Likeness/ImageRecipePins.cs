/*
 * Builds RecipePin values, each a base model key plus a recipe key, from three sources:
 * chosen-version records with an optional draft, the project-open wizard's live draft, and the
 * older wizard's saved draft file. The saved draft is read through AtomicTextFile.TryRead and
 * parsed as JSON. A blank path or a missing file yields null. An unreadable file or malformed JSON
 * throws IOException, so a caller cannot mistake an unknown pin for no pin.
 */
using System.Text.Json;
using DradeDor.Wizard;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.ModelChoice;

namespace DradeDor.Likeness;

/// <summary>
/// Turns trained versions and the in-hand draft into the recipe pins the retention scan needs. Split from
/// <see cref="ImageRecipePinSource"/> so the mapping is testable without standing up every store.
/// </summary>
public static class ImageRecipePins
{
    /// <summary>
    /// Recipe keys pinned by trained history plus one live draft. A record with a recipe but no base key is
    /// still kept: the key alone distinguishes refs, while only its source description needs the base.
    /// </summary>
    public static IReadOnlyList<RecipePin> Of(PersistedDraft? draft, IEnumerable<ChosenVersionRecord> chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);

        // One pin per record, in input order, with duplicates kept and keys passed on exactly as
        // the record holds them, nulls included.
        var all = chosen.Select(record => new RecipePin(record.BaseModelKey, record.ModelRecipeKey)).ToList();
        // A null draft adds nothing, so an empty history with no draft gives an empty list.
        if (draft is not null)
            all.Add(new RecipePin(draft.BaseModelKey, draft.ModelRecipeKey));
        return all;
    }

    /// <summary>
    /// The project-open wizard's live in-memory draft. That draft is the only record pinning its model for the
    /// whole time it is open, so it is asked directly rather than through the older wizard's saved slot
    /// (<see cref="SavedDraft"/>), which never holds a project-open draft.
    /// </summary>
    public static RecipePin Of(IWizardProjectDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return new RecipePin(draft.BaseModel.Key, draft.ModelRecipeKey);
    }

    /// <summary>
    /// The OLDER first-run wizard's own saved draft. A missing file pins nothing; an unreadable one is
    /// "unknown", never "erase", so it throws. Pins the base THEN the recipe, as the draft stores them.
    /// </summary>
    public static RecipePin? SavedDraft(string? path)
    {
        // A null, empty or whitespace path means no slot to read, so nothing is pinned and no read
        // is attempted.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var read = AtomicTextFile.TryRead(path);
        // Only Absent and Failed end here; any other outcome goes on to parse read.Text.
        switch (read.Outcome)
        {
            case RecordReadOutcome.Absent:
                return null;
            case RecordReadOutcome.Failed:
                throw new IOException(
                    "The saved wizard draft cannot be read, so its model recipe pin is unknown.");
        }

        try
        {
            // A null Text becomes an empty string, which JsonDocument.Parse rejects with a
            // JsonException, ending in the IOException below.
            using var document = JsonDocument.Parse(read.Text ?? string.Empty);
            var root = document.RootElement;
            // The two keys are read independently, so {"modelRecipeKey":"r"} gives a pin with base
            // null and recipe "r".
            return new RecipePin(
                StringOrNull(root, "baseModelKey"),
                StringOrNull(root, "modelRecipeKey"));
        }
        catch (JsonException exception)
        {
            throw new IOException(
                "The saved wizard draft cannot be read, so its model recipe pin is unknown.",
                exception);
        }
    }

    private static string? StringOrNull(JsonElement root, string name)
    {
        // A root that is not an object, or a property that is absent or not a string, reads as
        // null instead of throwing.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }
}
