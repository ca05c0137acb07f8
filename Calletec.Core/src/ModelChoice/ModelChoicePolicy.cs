/*
 * Turns one feature's inputs into a status and, for a held recommendation, a reason with its
 * problems. Decide resolves the active recipe, then runs the recommended one through ordered
 * checks: opt-in, same content, key reuse across every known recipe, then the family, version,
 * validation, licence and GPU holds. Only a recommendation that clears all of them is marked for
 * download or verification. ResolvePinned also serves ActiveRecipe, and RetainedKeys stands apart
 * for cleanup callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Calletec.Core.ModelChoice;

public static class ModelChoicePolicy
{
    /// <summary>
    /// Earlier checks win: a reused key is reported as KeyReused even when its family is also
    /// unknown, and an opted-out feature reports NotOptedIn whatever the catalogue says.
    /// </summary>
    public static FeatureModelChoice Decide(ModelChoiceInputs inputs, ModelFamilies families)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(families);

        var active = ActiveRecipe(inputs);
        // Without a catalogue there is no recommendation, and the feature later reads as UpToDate.
        var recommended = inputs.Catalogue?.RecommendedFor(inputs.Feature);

        if (!inputs.OptedIn)
            return new FeatureModelChoice(inputs.Feature, active, recommended, ModelChoiceStatus.NotOptedIn);

        if (recommended is null || recommended.HasSameContentAs(active))
            return new FeatureModelChoice(inputs.Feature, active, recommended, ModelChoiceStatus.UpToDate);

        if (ReusedKey(recommended, active, inputs))
        {
            return new FeatureModelChoice(inputs.Feature, active, recommended, ModelChoiceStatus.Held,
                ModelChoiceHold.KeyReused,
                [$"recipe '{recommended.Key}' was published before with other files or settings; " +
                 "a published key never changes, so a change needs a new key"]);
        }

        if (HoldFor(recommended, inputs, families) is var (hold, problems))
        {
            return new FeatureModelChoice(inputs.Feature, active, recommended, ModelChoiceStatus.Held,
                hold, problems);
        }

        // When matching content is already installed, nothing needs downloading and only the files
        // on disk need checking; otherwise the recommendation waits for a download.
        var status = inputs.Installed.Any(recommended.HasSameContentAs)
            ? ModelChoiceStatus.ReadyToSwitch
            : ModelChoiceStatus.ReadyToDownload;

        return new FeatureModelChoice(inputs.Feature, active, recommended, status);
    }

    // The recipe a profile names, if this build can see it. Installed wins over a shipped one:
    // a downloaded recipe supersedes the bundled copy once it is installed, never the reverse,
    // or clearing a download would silently fall back to an older pinned tree.
    public static bool ResolvePinned(
        string key,
        IReadOnlyList<ModelRecipe> shipped,
        IReadOnlyList<ModelRecipe> installed,
        [NotNullWhen(true)] out ModelRecipe? recipe)
    {
        ArgumentNullException.ThrowIfNull(shipped);
        ArgumentNullException.ThrowIfNull(installed);

        // Keys compare ordinally, so 'Model-A' and 'model-a' are different recipes; within each
        // list the first match wins.
        recipe = installed.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.Ordinal))
                 ?? shipped.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.Ordinal));
        return recipe is not null;
    }

    // What a cleanup must never take: every model named by a wanted profile, whether or not its
    // installation could be read just now. An unreadable byte may not change what is kept.
    public static IReadOnlySet<string> RetainedKeys(
        IEnumerable<string> activeKeys,
        IEnumerable<string> pinnedKeys)
    {
        ArgumentNullException.ThrowIfNull(activeKeys);
        ArgumentNullException.ThrowIfNull(pinnedKeys);

        var retained = new HashSet<string>(StringComparer.Ordinal);
        // Null or empty active keys are dropped, pinned keys are added as given, and the ordinal
        // set collapses duplicates.
        foreach (var key in activeKeys)
        {
            if (!string.IsNullOrEmpty(key))
                retained.Add(key);
        }

        retained.UnionWith(pinnedKeys);
        return retained;
    }

    // An active key this build cannot resolve, or one that names a recipe for another feature, is
    // not an active recipe: the client then wants the shipped default rather than something it
    // cannot name. The key itself is left alone.
    private static ModelRecipe? ActiveRecipe(ModelChoiceInputs inputs)
    {
        // Only a key that resolves and belongs to this feature counts; otherwise the first shipped
        // recipe for the feature is used, or null if none is shipped.
        var key = inputs.ActiveKey;
        if (key is not null
            && ResolvePinned(key, inputs.Shipped, inputs.Installed, out var active)
            && string.Equals(active.Feature, inputs.Feature, StringComparison.Ordinal))
        {
            return active;
        }

        return inputs.Shipped.FirstOrDefault(r => string.Equals(r.Feature, inputs.Feature, StringComparison.Ordinal));
    }

    // Each of these is a hold: the client keeps what it has and offers nothing in its place, so
    // a profile aimed at a newer, better, or unsuitable model can never make an older one go.
    private static (ModelChoiceHold Hold, IReadOnlyList<string> Problems)? HoldFor(
        ModelRecipe recipe,
        ModelChoiceInputs inputs,
        ModelFamilies families)
    {
        // The order of these checks decides which single hold is reported; only the validation and
        // licence steps can return several problems.
        if (!families.TryGet(recipe.Family, out var family))
        {
            return (ModelChoiceHold.UnknownFamily,
                [$"this build has no code for family '{recipe.Family}'"]);
        }

        if (inputs.AppVersion < recipe.MinAppVersion)
        {
            return (ModelChoiceHold.NeedsNewerCalletec,
                [$"recipe '{recipe.Key}' needs Calletec {recipe.MinAppVersion.ToString(3)} or later"]);
        }

        // Validation is family-specific, so it runs only after the family is known and the app is
        // new enough.
        var problems = family.Validate(recipe);
        if (problems.Count > 0)
            return (ModelChoiceHold.InvalidRecipe, problems);

        // Every disallowed file is listed, one problem per file, rather than stopping at the
        // first.
        var refused = recipe.Files
            .Where(f => !CommercialLicences.Permit(f.Licence))
            .Select(f => $"'{f.Path}' is licensed '{f.Licence}'")
            .ToArray();
        if (refused.Length > 0)
            return (ModelChoiceHold.LicenceNotAllowed, refused);

        // An unknown GPU size (null) skips this check. A known size must reach the need, so a 8192
        // MiB GPU fits a recipe needing 8192 MiB but a 6144 MiB GPU does not.
        switch (inputs.GpuVramMb)
        {
            case { } vram when vram < recipe.GpuNeedMb:
                return (ModelChoiceHold.DoesNotFitGpu,
                    [$"recipe '{recipe.Key}' needs {recipe.GpuNeedMb} MiB; this GPU has {vram}"]);
        }

        return null;
    }

    // The same key at other bytes is not a recommendation, it is a broken tree under a valid
    // signature: the user's selection, the probe journal and the build history all refer to that
    // key. Checked against everything this build holds, shipped or installed, so the defect is
    // the same no matter which side of a signature it arrived on.
    private static bool ReusedKey(
        ModelRecipe recommended,
        ModelRecipe? active,
        ModelChoiceInputs inputs)
    {
        // Installed, active and shipped recipes are all compared; a recipe seen twice changes
        // nothing, since Any needs only one mismatch.
        var known = active is null
            ? inputs.Installed
            : inputs.Installed.Append(active);
        // A hit needs the same key with different content; the same key with the same content is
        // the up-to-date case, not reuse.
        return known
            .Concat(inputs.Shipped)
            .Any(r => string.Equals(r.Key, recommended.Key, StringComparison.Ordinal)
                      && !recommended.HasSameContentAs(r));
    }
}
