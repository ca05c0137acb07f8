/*
 * Describes a downloadable model as a record: the files to fetch, with their sizes, checksums,
 * licences and sources, plus the family, feature and setting overrides the pipeline needs.
 * DownloadBytes totals the file lengths. HasSameContentAs compares two recipes by what they fetch
 * and run, not by reference or listing order.
 */
namespace Calletec.Core.ModelChoice;

/// <summary>
/// A model fetched separately from the application, with everything the app needs to get it
/// running: where it comes from, what it is, and how big it is, so nothing has to be guessed.
/// </summary>
public sealed record RecipeFile(
    string Path,
    long Length,
    string Sha256,
    string Licence,
    IReadOnlyList<Uri> Sources);

/// <summary>
/// Something that can be run, described by data instead of code.
///
/// A recipe names the feature it serves, the family that runs it, and every file a record carries.
///
/// Shipped recipes are data, so an app update can add models with no code in the pipeline to
/// change.
/// </summary>
public sealed record ModelRecipe
{
    /// <summary>Stable identifier of the recipe.</summary>
    public required string Key { get; init; }

    /// <summary>What the recipe serves; must match the family that will run it.</summary>
    public required string Feature { get; init; }

    /// <summary>
    /// The <see cref="ModelFamily"/> whose settings and pipeline shape the recipe uses. A recipe
    /// names its family so the runtime can refuse one it does not know instead of treating its
    /// settings as this family's.
    /// </summary>
    public required string Family { get; init; }

    /// <summary>What the user is shown.</summary>
    public required string DisplayName { get; init; }

    /// <summary>GPU memory the recipe needs, in megabytes.</summary>
    public required int GpuNeedMb { get; init; }

    /// <summary>The oldest application this recipe should be offered to.</summary>
    public required Version MinAppVersion { get; init; }

    /// <summary>Every file that has to be present, in the order they are listed in the record.</summary>
    public required IReadOnlyList<RecipeFile> Files { get; init; }

    /// <summary>Setting values that differ from the family's declared defaults. Usually empty.</summary>
    public required IReadOnlyDictionary<string, string> Settings { get; init; }

    /// <summary>False until the recipe's declared files clear the release export gate.</summary>
    public bool Shipped { get; init; }

    /// <summary>
    /// Gives 0 for an empty list. LINQ's long Sum throws OverflowException rather than wrapping
    /// when the total passes long.MaxValue.
    /// </summary>
    public long DownloadBytes => Files.Sum(f => f.Length);

    /// <summary>Whether the two recipes fetch and run the same files, ignoring where they are listed.</summary>
    public bool HasSameContentAs(ModelRecipe? other)
    {
        if (other is null)
            return false;
        // The record's generated equality compares Files and Settings by reference, whereas this
        // method compares their contents. Feature, DisplayName, GpuNeedMb, MinAppVersion and
        // Shipped are not compared.
        if (!string.Equals(Key, other.Key, StringComparison.Ordinal)
            || !string.Equals(Family, other.Family, StringComparison.Ordinal)
            || Files.Count != other.Files.Count
            || Settings.Count != other.Settings.Count)
            return false;

        // Files are paired by path, so listing order does not matter; Licence and Sources are
        // ignored.
        foreach (var file in Files)
        {
            var match = other.Files.FirstOrDefault(f => string.Equals(f.Path, file.Path, StringComparison.Ordinal));
            // The hash is compared ordinally, so the same digest written in upper case and in
            // lower case counts as different content.
            if (match is null || match.Length != file.Length || !string.Equals(match.Sha256, file.Sha256, StringComparison.Ordinal))
                return false;
        }

        // Equal counts, plus every name here found in the other recipe with the same value, mean
        // the two override sets match exactly.
        foreach (var (name, value) in Settings)
            if (!other.Settings.TryGetValue(name, out var otherValue) || !string.Equals(value, otherValue, StringComparison.Ordinal))
                return false;

        return true;
    }
}
