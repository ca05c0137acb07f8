/*
 * Builds the likeness list fresh on every read by merging identity names, energy-version history,
 * training folders and voice states, and passes every change from those sources on as one Changed
 * event. Versions that carry a likeness id are grouped under that id; versions with only a picture
 * name become read-only legacy entries keyed by the legacy prefix. Choosing a normal likeness
 * first asks for the draft to be written and then moves the identity store. Choosing a legacy one
 * is held here and tied to the identity that is current at that moment. The constructor's
 * subscriptions stay until Dispose removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeDor.Ceremony.Passage;
using DradeDor.Wizard;
using Calletec.Core.Cloud;

namespace DradeDor.Likeness;

/// <summary>
/// Your list of likenesses, composed from what already exists: the canonical identity
/// store, the energy-version records, the passage's live project, the cloud job
/// journal, and the voice states. The same state always yields the same list.
/// </summary>
/// <remarks>
/// <see cref="Changed"/> is raised on <see cref="ILikenessIdentityStore.LikenessesChanged"/>,
/// <see cref="ILikenessIdentityStore.Renamed"/>,
/// <see cref="IChosenVersion.Changed"/>,
/// <see cref="IPassageRecordStore.Changed"/>,
/// <see cref="ICalletecCloudJobJournal.Changed"/>,
/// and <see cref="ILikenessVoiceStates.Changed"/>.
/// </remarks>
public sealed class LikenessRegistry : ILikenessRegistry, IDisposable
{
    private readonly ILikenessIdentityStore _identities;
    private readonly IChosenVersion? _versions;
    private readonly IPassageRecordStore? _passage;
    private readonly ICalletecCloudJobJournal? _cloud;
    private readonly IWizardProjectDraft? _draft;
    private readonly ILikenessVoiceStates? _voices;
    /// <summary>
    /// Lets Dispose remove its subscriptions only once.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// _legacyChosen is the legacy id picked through Choose, and _legacyAnchor is the current
    /// identity's id at that moment. The pick counts only while both still match.
    /// </summary>
    private string? _legacyChosen;
    private string? _legacyAnchor;

    /// <param name="identities">The canonical store. Required: <see cref="Choose"/> and
    /// picking need it.</param>
    /// <param name="versions">The energy-version records; those without a likeness id
    /// become legacy trains.</param>
    /// <param name="passage">The passage's live record, the place of the current train.</param>
    /// <param name="cloud">The cloud job journal, whose training hand-offs name the
    /// project folders of trains in progress.</param>
    /// <param name="draft">The in-progress project, written before the chosen identity
    /// moves.</param>
    /// <param name="voices">The state of each likeness's voice part.</param>
    public LikenessRegistry(
        ILikenessIdentityStore identities,
        IChosenVersion? versions = null,
        IPassageRecordStore? passage = null,
        ICalletecCloudJobJournal? cloud = null,
        IWizardProjectDraft? draft = null,
        ILikenessVoiceStates? voices = null)
    {
        _identities = identities;
        _versions = versions;
        _passage = passage;
        _cloud = cloud;
        _draft = draft;
        _voices = voices;
        // Every source feeds the same relay, so any record change tells listeners to reread the
        // whole list.
        if (_voices != null)
        {
            _voices.Changed += OnRecordChanged;
        }
        if (_identities != null)
        {
            _identities.Renamed += OnRenamed;
            _identities.LikenessesChanged += OnLikenessesChanged;
        }
        if (_versions != null)
        {
            _versions.Changed += OnRecordChanged;
        }
        if (_passage != null)
        {
            _passage.Changed += OnRecordChanged;
        }
        if (_cloud != null)
        {
            _cloud.Changed += OnRecordChanged;
        }
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <summary>The chosen id: a chosen legacy train while the current identity is still
    /// the one it was chosen under and its records remain, otherwise the current identity's.</summary>
    public string? SelectedId
    {
        get
        {
            string? chosen = _legacyChosen;
            // The legacy pick lapses once the current identity differs from the anchor or the
            // legacy records no longer hold that id. The fields are not cleared; this getter just
            // ignores them.
            if (chosen != null &&
                (!string.Equals(_identities?.Current?.Id, _legacyAnchor, StringComparison.OrdinalIgnoreCase) ||
                 !LegacyRecords().ContainsKey(chosen)))
            {
                chosen = null;
            }
            // With no valid legacy pick, the current identity's id is returned, or null when there
            // is none.
            return chosen ?? _identities?.Current?.Id;
        }
    }

    /// <summary>
    /// The likeness of the train that is running: the passage's project, or else the only
    /// project a cloud hand-off holds. <c>null</c> whenever there is no single running train
    /// to point at, including none.
    /// </summary>
    public string? TrainingRunLikenessId
    {
        get
        {
            // A live passage project takes precedence; cloud hand-offs are consulted only when the
            // passage has no non-empty project path.
            List<string> folders = _passage?.Current?.ProjectPath is { Length: > 0 } path
                ? [path]
                : CloudTrains();
            // Zero or several folders give null; for example, two cloud hand-offs and no passage
            // project mean no single run.
            if (folders.Count != 1)
            {
                return null;
            }
            // Legacy entries are skipped, and the first entry in list order whose id ends a folder
            // name on that path wins.
            return Likenesses.FirstOrDefault(entry =>
                !entry.IsLegacy && IsTraining(folders, entry.Id))?.Id;
        }
    }

    /// <summary>Your likenesses now: what you know, when it was made, how far along,
    /// and what each is made of.</summary>
    public IReadOnlyList<LikenessEntry> Likenesses
    {
        get
        {
            // Without an identity store the list is always empty.
            if (_identities == null)
            {
                return Array.Empty<LikenessEntry>();
            }
            ILikenessIdentityStore identities = _identities;
            IReadOnlyDictionary<string, string> names = identities.Names;
            LikenessIdentity? current = identities.Current;
            // Legacy records are read once here and appended after the identity-based entries.
            var legacy = LegacyRecords();
            var have = new Dictionary<string, List<ChosenVersionRecord>>(StringComparer.OrdinalIgnoreCase);
            // Groups versions by likeness id, ignoring case; versions without an id and versions
            // of retired ids are left out.
            foreach (ChosenVersionRecord? record in _versions?.History ?? Array.Empty<ChosenVersionRecord>())
            {
                string? id = LikenessKeys.IdOf(record);
                if (id is not { Length: > 0 } || identities.WasRetired(id))
                {
                    continue;
                }
                if (!have.TryGetValue(id, out var list))
                {
                    have[id] = list = new List<ChosenVersionRecord>();
                }
                list.Add(record);
            }
            // The union of named identities, ids in version history and the current identity, so a
            // likeness appears even when only one of these knows it.
            var ids = new HashSet<string>(names.Keys, StringComparer.OrdinalIgnoreCase);
            ids.UnionWith(have.Keys);
            if (current != null)
            {
                ids.Add(current.Id);
            }
            var folders = TrainingFolders();
            var list2 = new List<LikenessEntry>(ids.Count);
            foreach (string id in ids)
            {
                bool isCurrent = current != null && string.Equals(current.Id, id, StringComparison.OrdinalIgnoreCase);
                // Retired ids that arrive only through names are dropped, but the current identity
                // always stays, even if it was retired.
                if (!isCurrent && identities.WasRetired(id))
                {
                    continue;
                }
                // An id with no versions gets an empty record list, so it has no fallback creation
                // date and its pictures do not count as trained.
                List<ChosenVersionRecord> records = have.TryGetValue(id, out List<ChosenVersionRecord>? made)
                    ? made
                    : new List<ChosenVersionRecord>();
                // The identity store keeps each likeness's name; the current identity
                // carries its own; energy versions keep the name they were made under.
                string name =
                    names.TryGetValue(id, out string? named)
                        ? named
                        : isCurrent && current!.Name.Length > 0
                            ? current.Name
                            : records
                                  .OrderByDescending(record => record.ChosenUtc)
                                  .Select(record => record.LikenessName)
                                  .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))
                              ?? string.Empty;
                // The store's creation time wins; otherwise the earliest version's ChosenUtc is
                // used; with neither, the value is null, which sorts last.
                DateTimeOffset? created =
                    identities.CreatedOf(id) ?? (records.Count > 0 ? records.Min(record => record.ChosenUtc) : default(DateTimeOffset?));
                // Pictures count as trained whenever the id has at least one version record; a
                // matching training folder turns that into Training.
                IReadOnlyList<LikenessPartEntry> parts = PartsOf(identities, id, IsTraining(folders, id), records.Count > 0);
                // The most active part sets the overall state: any Training part gives Training,
                // else any Ready part gives Ready, else Empty. For example, pictures Ready and
                // voice Training gives Training.
                LikenessProgress state =
                    parts.Any(part => part.State == LikenessPartState.Training) ? LikenessProgress.Training :
                    parts.Any(part => part.State == LikenessPartState.Ready) ? LikenessProgress.Ready :
                    LikenessProgress.Empty;
                list2.Add(new LikenessEntry(id, name, created, state, parts));
            }
            // Legacy entries are always Trained, with one ready pictures part and their earliest
            // version time as creation.
            foreach ((string? id, List<ChosenVersionRecord>? records) in legacy)
            {
                // Uses the latest non-blank version name, else the id's last folder segment; for
                // example, legacy:/trains/first/ trims to /trains/first and is named first.
                string name =
                    records
                        .OrderByDescending(record => record.ChosenUtc)
                        .Select(record => record.LikenessName)
                        .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))
                    ?? Path.GetFileName(id[LikenessEntry.LegacyIdPrefix.Length..].TrimEnd('/', '\\'));
                list2.Add(new LikenessEntry(
                    id, name,
                    records.Min(record => record.ChosenUtc),
                    LikenessProgress.Trained,
                    new[] { new LikenessPartEntry(LikenessParts.Pictures, LikenessPartState.Ready) }));
            }
            var fix = new List<LikenessEntry>();
            // Sorts by creation time with undated entries last, then by id ignoring case, so the
            // same state always gives the same order.
            fix.AddRange(list2
                .OrderBy(entry => entry.CreatedUtc ?? DateTimeOffset.MaxValue)
                .ThenBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase));
            // Each read builds a new list of new entries.
            return fix.AsReadOnly();
        }
    }

    /// <summary>Picks the likeness of this id. Returns false, and changes nothing, if
    /// nothing of this id is on the list.</summary>
    public bool Choose(string likenessId)
    {
        // A missing store or a blank id is refused before anything changes.
        if (_identities == null || string.IsNullOrWhiteSpace(likenessId))
        {
            return false;
        }
        if (LikenessEntry.IsLegacyId(likenessId))
        {
            // A legacy train has no identity to move to: the choice is held here,
            // and lapses once the current identity changes.
            if (!LegacyRecords().ContainsKey(likenessId))
            {
                return false;
            }
            // Picking the legacy train already in effect raises no event but still returns true.
            if (!string.Equals(SelectedId, likenessId, StringComparison.Ordinal))
            {
                _legacyChosen = likenessId;
                // The anchor records which identity was current, so SelectedId drops this pick
                // once the store moves to another identity.
                _legacyAnchor = _identities.Current?.Id;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }
        // Choosing the current identity only clears a legacy pick; the identity store is not
        // called.
        if (string.Equals(_identities.Current?.Id, likenessId, StringComparison.OrdinalIgnoreCase))
        {
            if (_legacyChosen != null)
            {
                _legacyChosen = null;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }
        // Ids not on the composed list, including retired ones, are refused before the draft is
        // touched.
        if (!Likenesses.Any(entry => string.Equals(entry.Id, likenessId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        // The draft write must come before the store changes identity, and its result decides
        // whether the move goes ahead.
        if (_draft != null && !DraftAutosaver.WriteBeforeAMove(_draft))
        {
            return false; // the draft could not be written: do not move away from it
        }
        // If the store refuses, the legacy pick is kept and nothing else changes.
        if (!_identities.Choose(likenessId))
        {
            return false;
        }
        // A successful move clears any legacy pick. No event is raised here, so listeners hear of
        // the move only through events the identity store raises and this class relays.
        _legacyChosen = null;
        return true;
    }

    /// <summary>Records that a likeness of this id has this part added.</summary>
    public bool AddPart(string likenessId, LikenessParts part)
    {
        // Legacy trains cannot take parts, and only ids on the composed list are passed to the
        // store.
        if (_identities == null || string.IsNullOrWhiteSpace(likenessId) ||
            LikenessEntry.IsLegacyId(likenessId) ||
            !Likenesses.Any(entry => string.Equals(entry.Id, likenessId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        return _identities.AddPart(likenessId, part);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A second call returns at once, so handlers are never removed twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_identities != null)
        {
            _identities.Renamed -= OnRenamed;
            _identities.LikenessesChanged -= OnLikenessesChanged;
        }
        if (_versions != null)
        {
            _versions.Changed -= OnRecordChanged;
        }
        if (_passage != null)
        {
            _passage.Changed -= OnRecordChanged;
        }
        if (_cloud != null)
        {
            _cloud.Changed -= OnRecordChanged;
        }
        if (_voices != null)
        {
            _voices.Changed -= OnRecordChanged;
        }
    }

    /// <summary>The parts this likeness has, each with its state: a part is listed when
    /// the identity store records it or when it has a state of its own.</summary>
    private List<LikenessPartEntry> PartsOf(
        ILikenessIdentityStore identities, string id, bool picturesTraining, bool picturesTrained)
    {
        // Training wins over trained, so a folder match gives Training even when versions exist.
        var pictures = picturesTraining
            ? LikenessPartState.Training
            : picturesTrained
                ? LikenessPartState.Ready
                : LikenessPartState.None;
        // With no voice-state source, the voice part counts as None.
        LikenessPartState voice = _voices?.StateOf(id) ?? LikenessPartState.None;
        LikenessParts recorded = identities.PartsOf(id);
        var list = new List<LikenessPartEntry>(2);
        // A part is listed if the store recorded it, even when its state is None, or if it has a
        // state without being recorded. For example, a recorded voice with no voice state is
        // listed as Voice in state None.
        if (recorded.HasFlag(LikenessParts.Pictures) || pictures != LikenessPartState.None)
        {
            list.Add(new LikenessPartEntry(LikenessParts.Pictures, pictures));
        }
        if (recorded.HasFlag(LikenessParts.Voice) || voice != LikenessPartState.None)
        {
            list.Add(new LikenessPartEntry(LikenessParts.Voice, voice));
        }
        return list;
    }

    /// <summary>Whether any candidate folder is a train for this id: the folder, or any
    /// of its ancestors, has a name ending in <c>-{id}</c>.</summary>
    private static bool IsTraining(List<string> folders, string id)
    {
        // The id must end a folder name after a dash. For example, id abc matches
        // .../train-abc/run, because the parent train-abc ends with -abc.
        string suffix = "-" + id;
        foreach (string raw in folders)
        {
            // Trailing separators are trimmed so that GetFileName returns the last segment rather
            // than an empty string.
            string? folder = raw.TrimEnd('/', '\\');
            while (!string.IsNullOrEmpty(folder))
            {
                if (Path.GetFileName(folder).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // Moves up one level each pass; GetDirectoryName returns null at the root, which
                // ends the loop.
                folder = Path.GetDirectoryName(folder);
            }
        }
        return false;
    }

    /// <summary>Energy versions without a likeness id, grouped by their <c>legacy:</c> id
    /// in history order.</summary>
    private Dictionary<string, List<ChosenVersionRecord>> LegacyRecords()
    {
        // Keyed ignoring case, so picture names that differ only in case share one legacy entry.
        var records = new Dictionary<string, List<ChosenVersionRecord>>(StringComparer.OrdinalIgnoreCase);
        foreach (ChosenVersionRecord? record in _versions?.History ?? Array.Empty<ChosenVersionRecord>())
        {
            // Records with a likeness id belong to normal entries, and records with no picture
            // name cannot form an id; both are skipped.
            if (LikenessKeys.IdOf(record) is { Length: > 0 })
            {
                continue;
            }
            if (LikenessKeys.LikenessOf(record) is not { Length: > 0 } picture)
            {
                continue;
            }
            string id = LikenessEntry.LegacyIdPrefix + picture;
            if (!records.TryGetValue(id, out var list))
            {
                records[id] = list = new List<ChosenVersionRecord>();
            }
            list.Add(record);
        }
        return records;
    }

    /// <summary>Training folders to look at: the passage's live project, then the cloud
    /// journal's training hand-offs.</summary>
    private List<string> TrainingFolders()
    {
        var additional = new List<string>();
        // The passage project comes first, then cloud hand-offs; duplicates are kept, which does
        // not change what IsTraining finds.
        if (_passage?.Current?.ProjectPath is { Length: > 0 } path)
        {
            additional.Add(path);
        }
        additional.AddRange(CloudTrains());
        return additional;
    }

    /// <summary>The destination folders of the training hand-offs the journal holds in
    /// flight, in journal order.</summary>
    private List<string> CloudTrains()
    {
        var additional = new List<string>();
        foreach (var entry in _cloud?.InFlight ?? Array.Empty<CalletecCloudJournalEntry>())
        {
            // Only train-pipeline entries with a non-empty destination are counted, and the kind
            // is compared case-sensitively.
            if (string.Equals(entry.Kind, "train-pipeline", StringComparison.Ordinal) &&
                entry.Destination is { Length: > 0 } folder)
            {
                additional.Add(folder);
            }
        }
        return additional;
    }

    /// <summary>
    /// Each handler drops its event details and raises Changed with empty arguments, so listeners
    /// only learn that they should reread.
    /// </summary>
    private void OnRenamed(object? sender, LikenessRenamedEventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Additions and removals in the identity store are passed on the same way as renames.
    /// </summary>
    private void OnLikenessesChanged(object? sender, LikenessesChangedEventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shared by the version, passage, cloud-journal and voice-state sources.
    /// </summary>
    private void OnRecordChanged(object? sender, EventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
