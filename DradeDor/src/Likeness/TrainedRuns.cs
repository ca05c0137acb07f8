/*
 * Projects the chosen-version history into a list of TrainedRun values. The list is recomputed
 * whenever IChosenVersion raises Changed or Reproject is called, and each recompute is announced
 * through this class's own Changed event. A projection keeps one record per checkpoint path, drops
 * runs whose checkpoint fails the injected existence check, and sorts newest first. LikenessKeys
 * holds the identity rules each run carries. IdOf takes the text after the last hyphen of an
 * artifact folder name. For then falls back to a shared "likeness" folder, then to a name or
 * folder. LikenessOf skips the shared-folder step.
 */
using Calletec.Core.Project;

namespace DradeDor.Likeness;

/// <summary>
/// One checkpoint this machine has trained, read from a <see cref="ChosenVersionRecord"/>.
/// </summary>
public sealed record TrainedRun(string Trigger, string CheckpointPath, string LikenessName, DateTimeOffset MadeUtc)
{
    /// <summary>
    /// Descriptor, BaseModelKey and ModelRecipeKey are copied straight from the record, with no
    /// empty-string default as Trigger and LikenessName get.
    /// </summary>
    public string Descriptor { get; init; }
    /// <summary>
    /// Filled from LikenessKeys.LikenessOf, not For, so a run without an id is keyed by its name or
    /// folder, not by the shared legacy folder.
    /// </summary>
    public string LikenessKey { get; init; } = string.Empty;
    /// <summary>
    /// The project identity for this trained run, independent of its current folder.
    /// </summary>
    public string? LikenessId { get; init; }
    public string BaseModelKey { get; init; }
    public string ModelRecipeKey { get; init; }
    public bool OwnerPicked { get; init; }
}

/// <summary>The read model of trained runs. One place that reads the file, so every consumer agrees.</summary>
public interface ITrainedRuns
{
    /// <summary>The trained runs whose checkpoint still exists, newest first.</summary>
    IReadOnlyList<TrainedRun> Runs { get; }

    /// <summary>Raised after the trained runs have been re-read.</summary>
    event EventHandler Changed;

    /// <summary>Re-reads once on demand for a caller that has missed an event.</summary>
    void Reproject() { }
}

/// <summary>Projects the chosen-versions history into <see cref="TrainedRun"/>s.</summary>
public sealed class TrainedRuns : ITrainedRuns
{
    private readonly IChosenVersion _versions;
    private readonly Func<string, bool> _exists;

    /// <summary>
    /// Replaced with a new list on each projection and never mutated, so a caller holding an
    /// earlier Runs keeps a consistent snapshot.
    /// </summary>
    private IReadOnlyList<TrainedRun> _runs;

    /// <summary>Wires <see cref="IChosenVersion"/>'s <c>Changed</c> to <see cref="Reproject"/> and computes the first set before the first fire.
    /// <paramref name="exists"/> is injected so a spec never touches a real disk checkpoint.</summary>
    public TrainedRuns(IChosenVersion versions, Func<string, bool>? exists = null)
    {
        ArgumentNullException.ThrowIfNull(versions);
        _versions = versions;
        // Without an injected check, File.Exists is used on each checkpoint path.
        _exists = exists ?? File.Exists;
        // Computed before subscribing, so Runs is populated once the constructor returns, even if
        // Changed never fires.
        _runs = Project();
        _versions.Changed += OnVersionsChanged;
    }

    public IReadOnlyList<TrainedRun> Runs => _runs;

    public event EventHandler? Changed;

    private void OnVersionsChanged(object? sender, EventArgs e) => Reproject();

    public void Reproject()
    {
        // Changed is raised after every re-read, even when the new list equals the old one.
        _runs = Project();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Newest first by <c>ChosenUtc</c>, one run per checkpoint path (the last record for a path wins), with
    /// runs whose checkpoint no longer exists left out.
    /// </summary>
    private List<TrainedRun> Project()
    {
        // Paths compare case-insensitively, so "C:\r\m.ckpt" and "c:\R\M.ckpt" are one checkpoint,
        // and a later history record overwrites an earlier one.
        var current = new Dictionary<string, ChosenVersionRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in _versions.History)
        {
            // A record with no checkpoint path has nothing to check on disk, so it is skipped.
            if (string.IsNullOrWhiteSpace(record.CheckpointPath))
                continue;
            current[record.CheckpointPath] = record;
        }

        var result = new List<TrainedRun>();
        foreach (var record in current.Values)
        {
            // Existence is checked after de-duplication, so each distinct path is probed once.
            if (!Exists(record.CheckpointPath))
                continue;
            result.Add(new TrainedRun(
                record.Trigger ?? string.Empty,
                record.CheckpointPath,
                record.LikenessName ?? string.Empty,
                record.ChosenUtc)
            {
                LikenessKey = LikenessKeys.LikenessOf(record), LikenessId = LikenessKeys.IdOf(record),
                Descriptor = record.Descriptor,
                BaseModelKey = record.BaseModelKey,
                ModelRecipeKey = record.ModelRecipeKey,
                OwnerPicked = record.OwnerPicked
            });
        }

        // Equal times fall back to ordinal path order, so the result does not depend on dictionary
        // enumeration order.
        result.Sort((a, b) =>
        {
            if (a.MadeUtc != b.MadeUtc)
                return b.MadeUtc.CompareTo(a.MadeUtc);
            return string.CompareOrdinal(a.CheckpointPath, b.CheckpointPath);
        });
        return result;
    }

    private bool Exists(string path)
    {
        try
        {
            return _exists(path);
        }
        catch
        {
            // Any exception from the check counts as missing, so one bad path drops only its own
            // run instead of failing the whole projection.
            return false;
        }
    }
}

/// <summary>
/// The single rule for a trained run's Likeness identity, shared by every consumer so they match.
/// </summary>
public static class LikenessKeys
{
    /// <summary>The Likeness identity written into a checkpoint folder name; null for an older folder-only row.</summary>
    public static string? IdOf(ChosenVersionRecord trained)
    {
        ArgumentNullException.ThrowIfNull(trained);
        // The first artifact whose folder name yields an id wins. For example,
        // "C:\runs\anna-7f3c\" is trimmed to the leaf "anna-7f3c" and returns "7f3c".
        foreach (var path in trained.ArtifactPaths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Trailing separators are trimmed first; otherwise GetFileName on a path ending in a
            // slash returns an empty leaf.
            var leaf = Path.GetFileName(path.TrimEnd('/', '\\'));
            var split = leaf.LastIndexOf('-');
            // A leaf with no hyphen, or one ending in a hyphen, is skipped and the next artifact
            // is tried. The result therefore always has at least one character.
            if (split >= 0 && split < leaf.Length - 1) return leaf[(split + 1)..];
        }
        return null;
    }

    /// <summary>
    /// The TRAINING identity of a record: its folder id for a project-scoped one, the shared-leaf folder for a
    /// legacy one, the name or folder as the last resort.
    ///
    /// Training folder scope only, and never display. This is provenance identity and MUST stay stable across
    /// a rename. "Which failures belong to the OPEN project" is a different question and has its OWN key
    /// (<see cref="LikenessOf"/>).
    /// </summary>
    public static string For(ChosenVersionRecord trained)
    {
        ArgumentNullException.ThrowIfNull(trained);
        var id = IdOf(trained);
        // IdOf never returns an empty string, so in practice this checks only whether an id was
        // found.
        if (id is { Length: > 0 }) return id;
        // Project-less likenesses all share the `likeness` folder leaf, so neither the id rung nor the
        // name/folder rung separates them; the shared folder itself is their identity.
        if (SharedLegacyFolderOf(trained) is { } legacy) return legacy;
        // Reached only when there is no id and no shared legacy folder.
        return ByNameOrFolder(trained);
    }

    private static string ByNameOrFolder(ChosenVersionRecord trained)
    {
        // The order is a non-blank name, then the first non-blank artifact path, then the
        // checkpoint's directory, otherwise empty. With no name and no artifacts, a checkpoint at
        // "C:\r\a\m.ckpt" gives "C:\r\a".
        if (!string.IsNullOrWhiteSpace(trained.LikenessName)) return trained.LikenessName;
        foreach (var artifact in trained.ArtifactPaths)
        {
            if (!string.IsNullOrWhiteSpace(artifact)) return artifact;
        }
        return string.IsNullOrWhiteSpace(trained.CheckpointPath)
            ? string.Empty
            : Path.GetDirectoryName(trained.CheckpointPath) ?? string.Empty;
    }

    /// <summary>
    /// The shared checkpoint folder every project without an id trains into, when this record has one.
    /// </summary>
    private static string? SharedLegacyFolderOf(ChosenVersionRecord trained)
    {
        // Returns the whole artifact path, not just its leaf. A "likeness" leaf has no hyphen, so
        // IdOf found no id in it.
        foreach (var artifact in trained.ArtifactPaths)
            if (!string.IsNullOrWhiteSpace(artifact) && IsSharedLegacyLeaf(artifact)) return artifact;
        return null;
    }

    /// <summary>
    /// Compares only the last segment after trimming separators, ignoring case, so "D:\x\Likeness\"
    /// matches.
    /// </summary>
    private static bool IsSharedLegacyLeaf(string path) => string.Equals(
        Path.GetFileName(path.TrimEnd('/', '\\')),
        "likeness", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for a recorded Likeness key that is a checkpoint folder rather than a Likeness identity or a name.
    /// </summary>
    public static bool IsSharedLegacyFolder(string key)
        => !string.IsNullOrWhiteSpace(key) && Path.IsPathFullyQualified(key) && IsSharedLegacyLeaf(key);

    /// <summary>
    /// The Likeness a failure belongs to, for attributing a failure to the OPEN project. The same as
    /// <see cref="For"/> except that it skips the shared-legacy-folder rung: without an id, the name the
    /// project carries (or its folder) is the key.
    /// </summary>
    public static string LikenessOf(ChosenVersionRecord trained)
    {
        ArgumentNullException.ThrowIfNull(trained);
        var id = IdOf(trained);
        if (id is { Length: > 0 }) return id;
        // Without an id, a record in the shared folder is keyed by its name, so projects sharing
        // that folder stay apart here.
        return ByNameOrFolder(trained);
    }
}
