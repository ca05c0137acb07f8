/*
 * Holds the open likeness plus three id-keyed maps of names, creation times and parts. Each map
 * has its own JSON file under the likenesses folder and is re-read from disk right before a
 * change, so a write merges with what is there. Public members work under _gate, collect the
 * renames and changes they caused, and raise Renamed and LikenessesChanged only after releasing
 * the lock; LikenessChanging is raised before a switch so a listener can refuse it. Names not yet
 * in names.json wait in _held and forgotten ids in _unforgotten; while either is pending or
 * parts.json is unreadable, a one-shot timer calls RetryNames. When an IChosenVersion is given,
 * its history lets ids with saved versions be chosen, named and dated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using DradeDor.Serialization;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Likeness;

public sealed class FileLikenessIdentityStore : ILikenessIdentityStore
{
	/// <summary>
	/// Caps timer-driven retries, counted separately for names and parts; at NamesRetryAfter's two
	/// seconds per attempt, 150 attempts cover about 300 seconds before RetryWhileBehind stops
	/// rearming the timer.
	/// </summary>
	private const int NamesRetryLimit = 150;
	private const string PicturesPartName = "pictures";
	private const string VoicePartName = "voice";
	private static readonly JsonSerializerOptions Options = AppJson.Options;
	private static readonly TimeSpan NamesRetryAfter = TimeSpan.FromSeconds(2);
	private readonly string _path;
	private readonly string _namesPath;
	private readonly string _createdPath;
	private readonly string _partsPath;
	private readonly string _likenessesRoot;
	private readonly TimeProvider _time;
	private readonly IChosenVersion? _versions;
	private readonly object _gate = new();
	/// <summary>
	/// Names known here that names.json may not hold yet; MergeHeld adds them only where the file
	/// has no name for that id, and a successful names write empties this set.
	/// </summary>
	private readonly Dictionary<string, string> _held = NewNames();
	/// <summary>
	/// Ids forgotten since the last successful names write: NameOfLocked hides their names, AddPart
	/// and Choose refuse them, and the next write strips them from the file before this set is
	/// cleared.
	/// </summary>
	private readonly HashSet<string> _unforgotten = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Retired ids from the journal plus every id forgotten here; never emptied, so every names and
	/// parts write strips these ids again and Names skips them.
	/// </summary>
	private readonly HashSet<string> _retired = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, DateTimeOffset> _created = new(StringComparer.OrdinalIgnoreCase);
	private LikenessIdentity? _current;
	private Dictionary<string, string> _parts = NewNames();
	private Dictionary<string, string> _names = NewNames();
	private bool _namesRead;
	private ITimer? _retry;
	private int _retries;
	private int _partsRetries;
	private bool _identityUnreadable;
	/// <summary>
	/// KeepCreated writes created.json only when it was missing or parsed, so an unreadable file is
	/// never replaced by a partial map.
	/// </summary>
	private bool _createdReadable;
	/// <summary>
	/// False while parts.json could not be read; _parts then holds the last good copy, or nothing
	/// at startup, and a retry is scheduled.
	/// </summary>
	private bool _partsReadable;

	public FileLikenessIdentityStore(IAppDataPaths paths, TimeProvider time, IChosenVersion? versions = null, DradeDor.Sections.Retirement.IRetirementJournal? retirements = null)
		: this(paths, time, versions, retirements, pathExists: null) { }

	/// <summary>
	/// Reads the identity first so its name and creation time can be seeded, then the parts, and
	/// ends with a Commit that merges _held into names.json and arms the retry timer if names or
	/// parts are behind; that Commit's renames are dropped because nothing can be subscribed yet.
	/// </summary>
	internal FileLikenessIdentityStore(IAppDataPaths paths, TimeProvider time, IChosenVersion? versions, DradeDor.Sections.Retirement.IRetirementJournal? retirements, Func<string, bool>? pathExists)
	{
		ArgumentNullException.ThrowIfNull(paths);
		ArgumentNullException.ThrowIfNull(time);
		_time = time;
		_versions = versions;
		// The journal's keys become retired ids, so their names are stripped by the first Commit
		// and their parts by the next parts write.
		if (retirements is not null)
			_retired.UnionWith(DradeDor.Sections.Retirement.RetiredLikenesses.Read(retirements, pathExists ?? DradeDor.Sections.Retirement.RetiredLikenesses.Exists).Keys);
		_path = Path.Combine(paths.Root, "likenesses", "identity.json");
		_namesPath = Path.Combine(paths.Root, "likenesses", "names.json");
		_createdPath = Path.Combine(paths.Root, "likenesses", "created.json");
		_partsPath = Path.Combine(paths.Root, "likenesses", "parts.json");
		_likenessesRoot = Path.Combine(paths.Root, "likenesses");
		string? dir = Path.GetDirectoryName(_path);
		if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
		_current = Read();
		// If parts.json cannot be read, _parts stays empty and every id reads as Pictures until a
		// retry succeeds.
		if (TryReadMap(_partsPath, out var readParts))
		{
			_parts = readParts;
			_partsReadable = true;
		}
		// ReadCreated returns true only for a missing created.json; a MinValue creation time marks
		// an unknown one and is not kept.
		if (ReadCreated() && _current is { } known && known.CreatedUtc != DateTimeOffset.MinValue)
			KeepCreated(known.Id, known.CreatedUtc);
		// Held so the current likeness's name reaches names.json wherever that file has no name
		// for this id.
		if (_current is { Name.Length: > 0 } named) _held[named.Id] = named.Name;
		lock (_gate) Commit(null, []);
	}

	public event EventHandler<LikenessRenamedEventArgs>? Renamed;
	public event EventHandler<LikenessesChangedEventArgs>? LikenessesChanged;
	public event EventHandler<LikenessChangingEventArgs>? LikenessChanging;

	public bool WasRetired(string likenessId)
	{
		if (string.IsNullOrWhiteSpace(likenessId)) return false;
		lock (_gate) return _retired.Contains(likenessId);
	}

	public DateTimeOffset? CreatedOf(string likenessId)
	{
		if (string.IsNullOrWhiteSpace(likenessId)) return null;
		lock (_gate) return _created.TryGetValue(likenessId, out DateTimeOffset created) ? created : null;
	}

	public IReadOnlyDictionary<string, string> Names
	{
		get
		{
			lock (_gate)
			{
				var ids = new HashSet<string>(_names.Keys, StringComparer.OrdinalIgnoreCase);
				ids.UnionWith(_held.Keys);
				if (_current is { } current) ids.Add(current.Id);
				var shown = NewNames();
				foreach (string id in ids)
				{
					// A retired likeness's name is not shown.
					if (_retired.Contains(id)) continue;
					string? name = NameOfLocked(id);
					if (name is { Length: > 0 }) shown[id] = name;
				}
				return shown;
			}
		}
	}

	/// <summary>
	/// Returns true when the id is current afterwards, including when it already was; false for a
	/// blank, unknown, forgotten or retired id, an unreadable identity file, or a refusal by a
	/// LikenessChanging listener.
	/// </summary>
	public bool Choose(string likenessId)
	{
		if (string.IsNullOrWhiteSpace(likenessId)) return false;
		string? previous;
		lock (_gate)
		{
			bool? choosable = ChoosableLocked(likenessId);
			if (choosable is null) return true;
			if (choosable == false) return false;
			previous = _current?.Id;
		}
		// Raised outside the lock, with the id being left, so a listener can save or refuse before
		// the switch.
		var changing = new LikenessChangingEventArgs(likenessId, previous);
		LikenessChanging?.Invoke(this, changing);
		if (changing.Refused) return false;
		var shown = new List<LikenessRenamedEventArgs>();
		LikenessesChangedEventArgs? whatHappened = null;
		lock (_gate)
		{
			// The lock was released for the event, so whether the id can still be chosen is
			// checked again.
			bool? choosable = ChoosableLocked(likenessId);
			if (choosable is null) return true;
			if (choosable == false) return false;
			string? stopped = _current?.Id;
			// When nothing is stored, the fallbacks come from the version history: the newest
			// record's non-blank name and the earliest record's time. With no time known, the
			// identity carries MinValue, which is not written to created.json.
			string? called = NameOfLocked(likenessId) ?? LatestRecordedName(likenessId);
			DateTimeOffset? met = CreatedOfLocked(likenessId) ?? EarliestRecorded(likenessId);
			Mint(new LikenessIdentity(likenessId, called ?? string.Empty, met ?? DateTimeOffset.MinValue), shown, keepCreated: met is not null);
			whatHappened = new LikenessesChangedEventArgs(LikenessChange.Selected, likenessId, stopped, likenessId);
		}
		Raise(shown);
		RaiseChanged(whatHappened);
		return true;
	}

	public LikenessIdentity? Current
	{
		get
		{
			lock (_gate) return _current;
		}
	}

	/// <summary>
	/// With no current likeness, starts one with a fresh id and the current time. Otherwise a
	/// non-blank, different name renames the current one, while a blank or equal name returns it
	/// unchanged with no event.
	/// </summary>
	public LikenessIdentity Adopt(string name)
	{
		var shown = new List<LikenessRenamedEventArgs>();
		LikenessesChangedEventArgs? whatHappened = null;
		LikenessIdentity result;
		lock (_gate)
		{
			string trimmed = name?.Trim() ?? string.Empty;
			var existing = _current;
			if (existing is null)
			{
				result = Mint(new LikenessIdentity(NewId(), trimmed, _time.GetUtcNow()), shown);
				whatHappened = new LikenessesChangedEventArgs(LikenessChange.Started, result.Id, null, result.Id);
			}
			else if (trimmed.Length == 0 || string.Equals(existing.Name, trimmed, StringComparison.Ordinal))
			{
				return existing;
			}
			else
			{
				// Goes through names.json; FollowNames then carries the file's name for this id
				// into _current and identity.json, and the returned identity is whatever _current
				// holds afterwards.
				Commit(names => SetName(names, existing.Id, trimmed), shown);
				result = _current ?? existing;
			}
		}
		Raise(shown);
		RaiseChanged(whatHappened);
		return result;
	}

	/// <summary>
	/// Returns Commit's result: true when names.json was written or needed no change, false when it
	/// could not be read or replaced. Only names that changed raise Renamed.
	/// </summary>
	public bool Rename(string likenessId, string name)
	{
		string trimmed = name?.Trim() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(likenessId) || trimmed.Length == 0) return false;
		var shown = new List<LikenessRenamedEventArgs>();
		bool renamed;
		lock (_gate) renamed = Commit(names => SetName(names, likenessId, trimmed), shown);
		Raise(shown);
		return renamed;
	}

	public string? NameOf(string likenessId)
	{
		if (string.IsNullOrWhiteSpace(likenessId)) return null;
		lock (_gate) return NameOfLocked(likenessId);
	}

	public LikenessIdentity StartNew(string name) => StartNewWithParts(name, LikenessParts.Pictures);

	public LikenessIdentity StartNewWithParts(string name, LikenessParts parts)
	{
		LikenessParts chosen = parts & LikenessParts.All;
		if (chosen == LikenessParts.None)
			throw new ArgumentOutOfRangeException(nameof(parts), parts, "A likeness is made with at least one part.");
		string? fresh = null;
		// Only a start without Pictures always gets a new id, so listeners are asked about leaving
		// the current likeness before anything is written; a Pictures start may join the current
		// draft and asks no one.
		if (!chosen.HasFlag(LikenessParts.Pictures))
		{
			string? stopping;
			lock (_gate) stopping = _current?.Id;
			fresh = NewId();
			var changing = new LikenessChangingEventArgs(fresh, stopping);
			LikenessChanging?.Invoke(this, changing);
			if (changing.Refused) throw new LikenessChangeRefusedException("The draft on screen could not be saved first, so the likeness was not started.");
		}
		var shown = new List<LikenessRenamedEventArgs>();
		string? currentAfter = null;
		LikenessParts partsSet = LikenessParts.None;
		var changed = new List<string>();
		string? previous;
		LikenessIdentity? result;
		lock (_gate)
		{
			string trimmed = name?.Trim() ?? string.Empty;
			previous = _current?.Id;
			// A read that failed may have been a torn edit's window rather
			// than a lasting fault, so read again rather than go on refusing
			if (_identityUnreadable) _current = Read();
			if (_identityUnreadable)
				throw new IOException("The likeness record could not be read, so a new one was not started.");
			// A draft on screen that is still being made keeps that name
			// and its id, so choosing Pictures before saving is one part of
			// the likeness rather than two with the same name.
			LikenessIdentity? joined = chosen.HasFlag(LikenessParts.Pictures) && _current is { } existing && IsStillBeingMade(existing, trimmed) ? existing : null;
			// fresh is set only for starts without Pictures, so the id matches the one announced
			// to LikenessChanging.
			string id = joined?.Id ?? fresh ?? NewId();
			// The parts of an existing likeness are kept and the chosen ones
			// are added beside them.
			bool staysSet = true;
			if (joined is null)
			{
				// A Pictures-only likeness gets no entry, since a missing entry already reads as
				// Pictures; any other choice is written as the whole entry.
				if (chosen != LikenessParts.Pictures)
					staysSet = CommitPartsLocked(parts => { parts[id] = FormatParts(chosen, null); return true; }, changed);
			}
			else if (!_partsReadable || (PartsOfLocked(id) | chosen) != PartsOfLocked(id))
			{
				// Written when the joined draft would gain a part, or when the file could not be
				// read, so a successful read replaces the stale copy.
				staysSet = CommitPartsLocked(parts => AddTo(parts, id, chosen), changed);
			}
			// Heal a read left stale by a torn write, which otherwise hides the
			// likeness wherever parts are needed until something else commits
			if (!_partsReadable) RetryWhileBehind();
			// A failed parts write stops the start unless only Pictures was chosen, because that
			// choice needs no entry.
			if (!staysSet && chosen != LikenessParts.Pictures)
			{
				currentAfter = _current?.Id;
				result = null;
			}
			else if (joined is not null)
			{
				// A joined draft keeps its id and creation time; a different non-blank name renames
				// it through names.json, as Adopt does.
				if (trimmed.Length == 0 || string.Equals(joined.Name, trimmed, StringComparison.Ordinal)) result = joined;
				else
				{
					Commit(names => SetName(names, id, trimmed), shown);
					result = _current ?? joined;
				}
			}
			else
			{
				// Remember when the likeness was made, as Adopt does.
				result = Mint(new LikenessIdentity(id, name?.Trim() ?? string.Empty, _time.GetUtcNow()), shown);
			}
			// Read back after the commit, so StartedWith includes any parts a joined draft already
			// had.
			if (result is not null) partsSet = PartsOfLocked(result.Id);
		}
		// The renames are raised first, so listeners know the likeness's name
		// before they hear it was started.
		Raise(shown);
		// Nothing was made current, but listeners still hear of any parts that did change, with
		// the current id unchanged.
		if (result is null)
		{
			RaisePartsChanged(changed, except: null, currentAfter);
			throw new IOException("The parts of the likeness could not be kept, so it was not started.");
		}
		// Joining the current draft is not a switch, so no Started event is raised and its new
		// parts arrive as PartsChanged. A switch carries its parts in StartedWith, so that id is
		// left out of PartsChanged.
		bool switched = !string.Equals(previous, result.Id, StringComparison.OrdinalIgnoreCase);
		if (switched) RaiseChanged(new LikenessesChangedEventArgs(LikenessChange.Started, result.Id, previous, result.Id) { StartedWith = partsSet });
		RaisePartsChanged(changed, except: switched ? result.Id : null, result.Id);
		return result;
	}

	public LikenessParts PartsOf(string likenessId)
	{
		if (string.IsNullOrWhiteSpace(likenessId)) return LikenessParts.Pictures;
		lock (_gate) return PartsOfLocked(likenessId);
	}

	/// <summary>
	/// Returns true when the part is recorded, including when it already was. Returns false for a
	/// blank id, no known part, a forgotten or unknown id, or a parts file that could not be read
	/// or replaced.
	/// </summary>
	public bool AddPart(string likenessId, LikenessParts part)
	{
		LikenessParts adding = part & LikenessParts.All;
		if (string.IsNullOrWhiteSpace(likenessId) || adding == LikenessParts.None) return false;
		var changed = new List<string>();
		bool recorded;
		string? current;
		lock (_gate)
		{
			// A likeness that is gone stays gone.
			if (_retired.Contains(likenessId) || _unforgotten.Contains(likenessId) || (!IsCurrent(likenessId) && NameOfLocked(likenessId) is null && !HasRecordedVersion(likenessId))) return false;
			recorded = CommitPartsLocked(parts => AddTo(parts, likenessId, adding), changed);
			if (!_partsReadable) RetryWhileBehind();
			current = _current?.Id;
		}
		RaisePartsChanged(changed, except: null, current);
		return recorded;
	}

	private LikenessParts PartsOfLocked(string likenessId)
		=> _parts.TryGetValue(likenessId, out string? written) ? ParseParts(written) : LikenessParts.Pictures;

	/// <summary>
	/// Case and spaces are ignored and unknown items add nothing, so " Voice ,faces" gives Voice,
	/// and an entry of only unknown items gives None rather than the Pictures default.
	/// </summary>
	private static LikenessParts ParseParts(string written)
	{
		var found = LikenessParts.None;
		foreach (string item in written.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			found |= item.ToLowerInvariant() switch { PicturesPartName => LikenessParts.Pictures, VoicePartName => LikenessParts.Voice, _ => LikenessParts.None };
		return found;
	}

	/// <summary>
	/// For Pictures and Voice with written "voice,faces", the known names come first and "faces" is
	/// carried over, giving "pictures,voice,faces".
	/// </summary>
	private static string FormatParts(LikenessParts parts, string? written)
	{
		var names = new List<string>();
		if (parts.HasFlag(LikenessParts.Pictures)) names.Add(PicturesPartName);
		if (parts.HasFlag(LikenessParts.Voice)) names.Add(VoicePartName);
		// A part this version of the app does not know is still wanted, so
		// carrying it over keeps the file this one wrote no worse than it was.
		foreach (string item in written?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [])
			if (ParseParts(item) == LikenessParts.None && !names.Contains(item, StringComparer.OrdinalIgnoreCase)) names.Add(item);
		return string.Join(',', names);
	}

	/// <summary>
	/// A missing entry counts as Pictures: adding Voice to one gives "pictures,voice", while adding
	/// Pictures returns false and writes nothing.
	/// </summary>
	private static bool AddTo(Dictionary<string, string> parts, string likenessId, LikenessParts adding)
	{
		string? written = parts.GetValueOrDefault(likenessId);
		LikenessParts set = written is null ? LikenessParts.Pictures : ParseParts(written);
		if ((set | adding) == set) return false; // already set, nothing to record
		parts[likenessId] = FormatParts(set | adding, written);
		return true;
	}

	/// <summary>
	/// Re-reads parts.json, applies change to a copy, strips retired ids and writes only if
	/// something differs. Returns false when the file could not be read or replaced, and true when
	/// there was nothing to write. Ids whose known parts differ from the previous _parts go into
	/// changed.
	/// </summary>
	private bool CommitPartsLocked(Func<Dictionary<string, string>, bool>? change, List<string> changed)
	{
		if (!TryReadMap(_partsPath, out var comparedWith)) { _partsReadable = false; return false; }
		var before = _parts;
		var read = new Dictionary<string, string>(comparedWith, StringComparer.OrdinalIgnoreCase);
		bool modified = change?.Invoke(read) ?? false;
		foreach (string retired in _retired) modified |= read.Remove(retired);
		bool wrote = !modified || AtomicTextFile.TryReplace(_partsPath, AppJson.Serialize(read, AppJsonContext.Default.DictionaryStringString));
		// If the write fails, _parts follows the file as read, so memory does not claim what disk
		// lacks.
		_parts = wrote ? read : comparedWith;
		_partsReadable = true;
		var ids = new HashSet<string>(before.Keys, StringComparer.OrdinalIgnoreCase);
		ids.UnionWith(_parts.Keys);
		foreach (string id in ids)
		{
			// A missing entry on either side counts as Pictures, so gaining or losing a
			// Pictures-only entry is not reported.
			var old = before.TryGetValue(id, out string? oldSet) ? ParseParts(oldSet) : LikenessParts.Pictures;
			if (!_retired.Contains(id) && old != PartsOfLocked(id)) changed.Add(id);
		}
		return wrote;
	}

	/// <summary>
	/// Each changed id, except one already announced by a Started event, gets a PartsChanged event
	/// carrying the current id.
	/// </summary>
	private void RaisePartsChanged(List<string> changed, string? except, string? current)
	{
		foreach (string id in changed)
			if (!string.Equals(id, except, StringComparison.OrdinalIgnoreCase))
				RaiseChanged(new LikenessesChangedEventArgs(LikenessChange.PartsChanged, id, current, current));
	}

	/// <summary>
	/// Returns true only when the forgotten id was the current likeness; the Forgotten event is
	/// raised either way.
	/// </summary>
	public bool Forget(string likenessId)
	{
		if (string.IsNullOrWhiteSpace(likenessId)) return false;
		bool wasCurrent;
		string? current;
		var partsChanged = new List<string>();
		lock (_gate)
		{
			wasCurrent = ForgetLocked(likenessId, partsChanged);
			current = _current?.Id;
		}
		RaiseChanged(new LikenessesChangedEventArgs(LikenessChange.Forgotten, likenessId, wasCurrent ? likenessId : current, current));
		RaisePartsChanged(partsChanged, except: null, current);
		return wasCurrent;
	}

	// Forgetting a non-current likeness is recorded too, so no save still
	// running can take its recorded name back into view.
	private bool ForgetLocked(string likenessId, List<string> partsChanged)
	{
		// The id goes into _unforgotten and _retired before the Commit, so the write strips its
		// name from names.json and nothing held can put it back.
		_held.Remove(likenessId);
		_unforgotten.Add(likenessId);
		_retired.Add(likenessId);
		Commit(null, []);
		// The local entry is dropped first so PartsOf reads Pictures even if the re-read below
		// fails; when the re-read succeeds, the retired id is stripped from the file.
		if (_parts.Remove(likenessId))
		{
			CommitPartsLocked(null, partsChanged);
			if (!_partsReadable) RetryWhileBehind();
		}
		if (_current is null || !IsCurrent(likenessId)) return false;
		_current = null;
		// Errors deleting identity.json are ignored; _current is already cleared in memory.
		try { if (File.Exists(_path)) File.Delete(_path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		return true;
	}

	/// <summary>
	/// The first 12 of the 32 hex digits of a new GUID in "N" form.
	/// </summary>
	private static string NewId() => Guid.NewGuid().ToString("N")[..12];

	// Null means what is being addressed is already the current likeness;
	// false means it cannot be chosen, true that it can.
	private bool? ChoosableLocked(string likenessId)
	{
		// One that could not be read now may be read on a second try.
		if (_identityUnreadable) _current = Read();
		// Refuses while identity.json still cannot be read, so a switch does not overwrite it.
		if (_identityUnreadable) return false;
		if (IsCurrent(likenessId)) return null;
		// Forgotten stays refused.
		if (_retired.Contains(likenessId) || _unforgotten.Contains(likenessId)) return false;
		// An id counts as known when it has a name here or in the history, or has any history
		// record at all.
		if (NameOfLocked(likenessId) is null && LatestRecordedName(likenessId) is null)
		{
			if (EarliestRecorded(likenessId) is null) return false;
		}
		// An unnamed current likeness is only left behind when something of it was saved.
		if (_current is { } current && NameOfLocked(current.Id) is not { Length: > 0 }) return HasRecordedVersion(current.Id);
		return true;
	}

	private DateTimeOffset? CreatedOfLocked(string likenessId)
		=> _created.TryGetValue(likenessId, out DateTimeOffset created) ? created : null;

	/// <summary>
	/// TryAdd keeps the first time for an id. The file is rewritten whole, in round-trip "O"
	/// format, only when an id is new and created.json was readable.
	/// </summary>
	private void KeepCreated(string likenessId, DateTimeOffset created)
	{
		if (!_created.TryAdd(likenessId, created) || !_createdReadable) return;
		var read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (id, time) in _created) read[id] = time.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
		AtomicTextFile.TryReplace(_createdPath, AppJson.Serialize(read, AppJsonContext.Default.DictionaryStringString));
	}

	/// <summary>
	/// Sets _createdReadable when created.json is missing or parses, keeping entries with a
	/// non-blank id and a parsable round-trip time; the return value is true only for a missing
	/// file.
	/// </summary>
	private bool ReadCreated()
	{
		RecordRead file = AtomicTextFile.TryRead(_createdPath);
		if (file.Outcome == RecordReadOutcome.Absent) { _createdReadable = true; return true; }
		if (file.Outcome != RecordReadOutcome.Read) return false;
		try
		{
			Dictionary<string, string>? read = AppJson.Deserialize(file.Text!, AppJsonContext.Default.DictionaryStringString);
			if (read is null) return false;
			foreach (var (id, text) in read)
				if (!string.IsNullOrWhiteSpace(id)
					&& DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset time))
					_created[id] = time;
			_createdReadable = true;
		}
		catch (JsonException) { }
		return false;
	}

	private string? LatestRecordedName(string id)
		=> RecordsOf(id).OrderByDescending(static record => record.ChosenUtc).Select(static record => record.LikenessName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));

	private DateTimeOffset? EarliestRecorded(string id)
	{
		DateTimeOffset? first = null;
		foreach (ChosenVersionRecord record in RecordsOf(id))
			if (first is null || record.ChosenUtc < first.Value) first = record.ChosenUtc;
		return first;
	}

	/// <summary>
	/// Records are matched to the id through LikenessKeys.IdOf, ignoring case; with no
	/// IChosenVersion there are none.
	/// </summary>
	private IEnumerable<ChosenVersionRecord> RecordsOf(string id)
		=> _versions?.History.Where(record => string.Equals(LikenessKeys.IdOf(record), id, StringComparison.OrdinalIgnoreCase)) ?? [];

	// Whether a saved identity is simply the draft still being worked out:
	// the same name and nothing of it saved.
	private bool IsStillBeingMade(LikenessIdentity existing, string name)
	{
		// Names are compared trimmed and ignoring case, and a blank name on either side matches
		// anything.
		if ((existing.Name.Length > 0 && name.Length > 0 && !string.Equals(existing.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)) || HasRecordedVersion(existing.Id) || _retired.Contains(existing.Id)) return false;
		// A draft that already has a voice prepared is not one still being made.
		return !HasPreparedVoice(existing.Id);
	}

	private bool HasPreparedVoice(string likenessId)
		=> File.Exists(Path.Combine(_likenessesRoot, likenessId, VoicePartName, "voice.json"));

	// Whether any chosen version belongs to this id, by its key or by a
	// folder on its path named for it.
	private bool HasRecordedVersion(string id)
	{
		if (_versions is null) return false;
		string suffix = "-" + id;
		foreach (var record in _versions.History)
		{
			if (string.Equals(LikenessKeys.IdOf(record), id, StringComparison.OrdinalIgnoreCase)) return true;
			// Also walks up the checkpoint's folders; one named like "ana-abc123def456" counts for
			// id "abc123def456".
			for (string? folder = Path.GetDirectoryName(record.CheckpointPath); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
				if (Path.GetFileName(folder).EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
		}
		return false;
	}

	/// <summary>
	/// Makes the identity current and writes identity.json without checking the result. The name is
	/// held so it reaches names.json even when this Commit cannot write, and keepCreated false
	/// leaves an unknown time out of created.json.
	/// </summary>
	private LikenessIdentity Mint(LikenessIdentity identity, List<LikenessRenamedEventArgs> shown, bool keepCreated = true)
	{
		_current = identity;
		WriteIdentity(identity);
		if (keepCreated) KeepCreated(identity.Id, identity.CreatedUtc);
		if (identity.Name.Length > 0) _held[identity.Id] = identity.Name;
		Commit(null, shown);
		return identity;
	}

	private bool WriteIdentity(LikenessIdentity identity)
	{
		// Only these exceptions become false; any other propagates to the caller.
		try { return AtomicTextFile.TryReplace(_path, AppJson.SerializeOptions(identity, Options)); }
		catch (Exception ex) when (ex is NotSupportedException or System.Security.SecurityException or JsonException) { return false; }
	}

	private bool IsCurrent(string likenessId) => _current is { } current && string.Equals(current.Id, likenessId, StringComparison.OrdinalIgnoreCase);

	private static Dictionary<string, string> NewNames() => new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Returns false when the id already has exactly this name, so no write is made for it.
	/// </summary>
	private static bool SetName(Dictionary<string, string> names, string likenessId, string name)
	{
		if (names.TryGetValue(likenessId, out string? current) && string.Equals(current, name, StringComparison.Ordinal)) return false;
		names[likenessId] = name;
		return true;
	}

	/// <summary>
	/// Precedence: a forgotten id has no name; otherwise names.json, then a held name, then the
	/// current identity's own name if non-blank.
	/// </summary>
	private string? NameOfLocked(string likenessId) => _unforgotten.Contains(likenessId) ? null : _names.TryGetValue(likenessId, out string? name) || _held.TryGetValue(likenessId, out name) ? name : _current is { Name.Length: > 0 } current && IsCurrent(likenessId) ? current.Name : null;

	/// <summary>
	/// Re-reads names.json, merges _held and the requested change into a copy, and writes only if
	/// something differs. Each id's name before and after is compared to fill shown. On success the
	/// copy becomes _names and the pending sets are cleared; on failure _names follows the file as
	/// read and the pending sets wait for a retry.
	/// </summary>
	private bool Commit(Func<Dictionary<string, string>, bool>? change, List<LikenessRenamedEventArgs> shown)
	{
		// An unreadable file leaves _names as it was and only schedules a retry.
		if (!TryReadNames(out var comparedWith)) { RetryWhileBehind(); return false; }
		var read = new Dictionary<string, string>(comparedWith, StringComparer.OrdinalIgnoreCase);
		// The non-short-circuit | makes MergeHeld run even when the change already changed
		// something, so forgotten and retired ids are stripped after the change.
		bool modified = (change?.Invoke(read) ?? false) | MergeHeld(read);
		bool wrote = !modified || AtomicTextFile.TryReplace(_namesPath, AppJson.Serialize(read, AppJsonContext.Default.DictionaryStringString));
		var ids = new HashSet<string>(_names.Keys, StringComparer.OrdinalIgnoreCase);
		ids.UnionWith(read.Keys);
		ids.UnionWith(_held.Keys);
		if (_current is { } current) ids.Add(current.Id);
		// Taken before _names and the pending sets change, so it holds the names as NameOfLocked
		// gave them before this commit.
		var before = ids.ToDictionary(id => id, NameOfLocked, StringComparer.OrdinalIgnoreCase);
		_namesRead = true;
		if (wrote) { _names = read; _held.Clear(); _unforgotten.Clear(); }
		else _names = comparedWith;
		// Runs after _names changes, so a name written for the current id reaches _current and
		// identity.json.
		FollowNames();
		foreach (string id in ids)
		{
			string? fresh = NameOfLocked(id);
			// An id whose name disappears raises nothing; only a new non-null name does.
			if (fresh is not null && !string.Equals(before[id], fresh, StringComparison.Ordinal)) shown.Add(new LikenessRenamedEventArgs(id, fresh));
		}
		RetryWhileBehind();
		return wrote;
	}

	// Fills in only the names nothing on disk holds yet, and takes out those
	// of forgotten and retired likenesses.
	private bool MergeHeld(Dictionary<string, string> names)
	{
		bool changed = false;
		// TryAdd lets a name already in the file win over a held one.
		foreach (var (likenessId, name) in _held) changed |= names.TryAdd(likenessId, name);
		foreach (string id in _unforgotten) changed |= names.Remove(id);
		foreach (string id in _retired) changed |= names.Remove(id);
		return changed;
	}

	private void FollowNames()
	{
		if (_current is { } current && _names.TryGetValue(current.Id, out string? name) && !string.Equals(current.Name, name, StringComparison.Ordinal))
		{
			_current = current with { Name = name };
			WriteIdentity(_current);
		}
	}

	private void RetryWhileBehind()
	{
		// Behind means names.json was never read, or held names or forgotten ids have not yet been
		// written.
		bool namesBehind = !_namesRead || _held.Count > 0 || _unforgotten.Count > 0;
		if (!namesBehind) _retries = 0;
		if (_partsReadable) _partsRetries = 0;
		// Nothing is behind: the timer is disposed and both counters are already back at zero.
		if (!namesBehind && _partsReadable) { _retry?.Dispose(); _retry = null; return; }
		bool namesWanted = namesBehind && _retries < NamesRetryLimit;
		bool partsWanted = !_partsReadable && _partsRetries < NamesRetryLimit;
		// Both counters have reached the limit: no further retry is scheduled.
		if (!namesWanted && !partsWanted) return;
		if (namesWanted) _retries++;
		if (partsWanted) _partsRetries++;
		// A one-shot timer from the TimeProvider; later calls reset its due time rather than
		// create another.
		if (_retry is null)
			_retry = _time.CreateTimer(static store => { ((FileLikenessIdentityStore)store!).RetryNames(); }, this, NamesRetryAfter, Timeout.InfiniteTimeSpan);
		else
			_retry.Change(NamesRetryAfter, Timeout.InfiniteTimeSpan);
	}

	/// <summary>
	/// Timer callback: re-reads parts if they were unreadable, commits names, then raises events
	/// after the lock is released. Commit calls RetryWhileBehind again, which keeps retrying until
	/// everything is caught up or the limit is reached.
	/// </summary>
	private void RetryNames()
	{
		var shown = new List<LikenessRenamedEventArgs>();
		var changed = new List<string>();
		string? current;
		lock (_gate)
		{
			if (!_partsReadable) CommitPartsLocked(null, changed);
			Commit(null, shown);
			current = _current?.Id;
		}
		Raise(shown);
		RaisePartsChanged(changed, except: null, current);
	}

	private void RaiseChanged(LikenessesChangedEventArgs? changed)
	{
		if (changed is not null) LikenessesChanged?.Invoke(this, changed);
	}

	private void Raise(List<LikenessRenamedEventArgs> shown)
	{
		foreach (var item in shown) Renamed?.Invoke(this, item);
	}

	private bool TryReadNames(out Dictionary<string, string> names) => TryReadMap(_namesPath, out names);

	/// <summary>
	/// A missing file reads as an empty map and counts as success; a failed read, null JSON or a
	/// JsonException returns false. Blank ids and blank values are dropped.
	/// </summary>
	private static bool TryReadMap(string path, out Dictionary<string, string> names)
	{
		names = NewNames();
		RecordRead file = AtomicTextFile.TryRead(path);
		if (file.Outcome == RecordReadOutcome.Absent) return true;
		if (file.Outcome != RecordReadOutcome.Read) return false;
		try
		{
			Dictionary<string, string>? read = AppJson.Deserialize(file.Text!, AppJsonContext.Default.DictionaryStringString);
			if (read is null) return false;
			foreach (var (id, name) in read)
				if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name)) names[id] = name;
			return true;
		}
		catch (JsonException) { return false; }
	}

	/// <summary>
	/// A missing file, or one with a blank id, means no current likeness. A failed read or bad JSON
	/// sets _identityUnreadable and keeps _current, which is null at startup.
	/// </summary>
	private LikenessIdentity? Read()
	{
		RecordRead file = AtomicTextFile.TryRead(_path);
		if (file.Outcome == RecordReadOutcome.Absent) { _identityUnreadable = false; return null; }
		if (file.Outcome != RecordReadOutcome.Read) { _identityUnreadable = true; return _current; }
		try
		{
			var read = AppJson.DeserializeOptions<LikenessIdentity>(file.Text!, Options);
			if (string.IsNullOrWhiteSpace(read?.Id)) { _identityUnreadable = false; return null; }
			_identityUnreadable = false;
			return read;
		}
		catch (JsonException) { _identityUnreadable = true; return _current; }
	}
}
