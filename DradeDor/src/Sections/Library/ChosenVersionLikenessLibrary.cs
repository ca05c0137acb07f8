/*
 * The library of likenesses read from the chosen-version history: one entry per training identity
 * (LikenessKeys.For), named by the identity store when it knows the id, else by the newest
 * record's name. Entries are rebuilt on the UI thread whenever the history changes; a removed id
 * stays off the list for the life of the process.
 */
using Calletec.Core.Lifecycle;
using DradeDor.Likeness;
using DradeDor.Navigation;

namespace DradeDor.Sections.Library;

/// <summary>The likenesses this machine has trained, from <see cref="IChosenVersion"/>.</summary>
public sealed class ChosenVersionLikenessLibrary : ILikenessLibrary, ILikenessRecordedNames, ILikenessTrainingRecord
{
    private readonly IChosenVersion _versions;
    private readonly ILikenessIdentityStore? _identities;
    private readonly IUiDispatcher _dispatcher;
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);
    private IReadOnlyList<LibraryEntry> _entries = [];
    private Dictionary<string, List<string>> _names = new(StringComparer.Ordinal);

    public ChosenVersionLikenessLibrary(IChosenVersion versions, ILikenessIdentityStore? identities, IUiDispatcher dispatcher, ITrainedRuns? runs)
    {
        ArgumentNullException.ThrowIfNull(versions);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _versions = versions;
        _identities = identities;
        _dispatcher = dispatcher;
        Read();
        _versions.Changed += (_, _) => _dispatcher.Post(Read);
        if (runs is not null) runs.Changed += (_, _) => _dispatcher.Post(Read);
    }

    public IReadOnlyList<LibraryEntry> Entries => _entries;

    public void Remove(string id)
    {
        _removed.Add(id);
        _entries = _entries.Where(entry => !string.Equals(entry.Id, id, StringComparison.Ordinal)).ToList();
        // The rail lists likenesses from the identity store: a retired id is forgotten there too.
        _identities?.Forget(id);
    }

    /// <summary>A training delivered here becomes a chosen version of its own, the only candidate.</summary>
    public void RecordTrained(string? name, string checkpoint, string? trigger, IReadOnlyList<string> folders,
        string? descriptor, string? baseModelKey = null, string? recipeKey = null) =>
        _versions.Choose(name ?? string.Empty, checkpoint, trigger, [checkpoint], ownerPicked: false, folders,
            descriptor, baseModelKey, recipeKey);

    public IReadOnlyList<string> RecordedNamesOf(string likenessId) =>
        _names.TryGetValue(likenessId, out var names) ? names : [];

    private void Read()
    {
        var trained = LikenessLifecycle.NewDraft().Attest().Lifecycle.Train().Lifecycle;
        var entries = new List<LibraryEntry>();
        var names = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var group in _versions.History
                     .Where(record => !string.IsNullOrWhiteSpace(record.CheckpointPath))
                     .GroupBy(LikenessKeys.For, StringComparer.Ordinal))
        {
            if (group.Key.Length == 0 || _removed.Contains(group.Key)) continue;
            var records = group.OrderBy(record => record.ChosenUtc).ToList();
            names[group.Key] = records
                .Select(record => record.LikenessName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var name = _identities?.NameOf(group.Key)
                ?? records.LastOrDefault(record => !string.IsNullOrWhiteSpace(record.LikenessName))?.LikenessName
                ?? group.Key;
            var lifecycle = _identities?.WasRetired(group.Key) == true ? trained.Retire().Lifecycle : trained;
            var paths = records
                .SelectMany(record => record.ArtifactPaths.Append(record.CheckpointPath))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            entries.Add(new LibraryEntry(group.Key, name, lifecycle, paths) { CreatedAt = records[0].ChosenUtc });
        }
        _names = names;
        _entries = entries.OrderByDescending(entry => entry.CreatedAt).ToList();
    }
}
