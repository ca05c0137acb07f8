using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

using DradeDor.FirstRun;
using DradeDor.Likeness;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Serialization;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Wizard;

/// <summary>
/// The wizard's draft as one JSON snapshot, atomically replaced on every change: it resumes where
/// the person stopped, and the last save before a crash is the one they reopen.
/// </summary>
/// <remarks>
/// Saves, loads and moves are serialized through one gate. The path resolves through the
/// data-root store on every save, so moving the root takes effect immediately.
/// 
/// One draft per likeness. The snapshot filename carries the bound likeness's id
/// (<see cref="FileNameFor" />), so a photograph of one person never stands in another's set.
/// An id that is not a fixed-shape one keeps the legacy shared filename.
/// 
/// An unreadable draft is renamed aside rather than deleted, and never proceeded from.
/// 
/// Not every save reaches the disk: while the roots store has no projects directory, nothing
/// is written, and a snapshot another window holds more photographs in is adopted rather than
/// overwritten.
/// </remarks>
public sealed class FileDraftStore : IDraftStore
{
    /// <summary>The snapshot's file name under the projects directory.</summary>
    public const string FileName = "wizard-draft.json";

    /// <summary>
    /// The mark a data root gets once its shared draft has given way to per-likeness files
    /// (<see cref="MarkRoot" />).
    /// </summary>
    private const string MovedMarkerName = ".wizard-draft-per-likeness";

    /// <summary>The one-line note kept beside that mark: someone opening the folder can still tell why.</summary>
    private const string MovedMarkerText = "Calletec keeps one draft per likeness in this folder (wizard-draft.<likenessId>.json); an earlier build's wizard-draft.json has been moved.\n";

    /// <summary>The one line the window surfaces when the closed-off draft was unreadable.</summary>
    internal const string UnreadableNotice =
        "Calletec could not open the set you were working on, so it put that set aside, unchanged. " +
        "Your photographs are untouched.";

    /// <summary>The one line the window surfaces when the closed-off draft was another build's.</summary>
    internal const string UnopenedNotice =
        "Calletec found a set from an earlier session where it keeps its work, and put it aside, " +
        "unchanged, rather than write over it.";

    /// <summary>
    /// The one line the window surfaces when the closed-off draft belonged to another running
    /// copy: a second window pointed at the same likeness would otherwise overwrite the one in
    /// front of the person.
    /// </summary>
    internal const string AnotherSetNotice =
        "Calletec found another set where it keeps its work. It put that set aside, " +
        "unchanged, and kept the one you are working on.";

    /// <summary>
    /// The one sentence the status line gets when a save could not write the draft
    /// (<see cref="DraftSaveFailedEventArgs" />).
    /// </summary>
    public const string NotSavedSentence = "This draft is not being saved.";

    /// <summary>
    /// The one sentence the status line gets when that write found the volume full, so the
    /// person knows the remedy is in their hands.
    /// </summary>
    public const string DiskFullSentence = "This draft is not being saved, because the drive Calletec keeps its work on is full. Free some space on it to keep saving.";

    /// <summary>The sentence for a draft that could not be moved aside, so it was left in place.</summary>
    public const string NotSetAsideSentence = "This draft could not be set aside, so it was left as it is.";

    /// <summary><c>ERROR_DISK_FULL</c>: the drive itself has no room.</summary>
    private const int ErrorDiskFull = 112;

    /// <summary><c>ERROR_HANDLE_DISK_FULL</c>: the disk is full, as reported for a handle.</summary>
    private const int ErrorHandleDiskFull = 39;

    /// <summary><c>ENOSPC</c>: the same condition, on unix (where 112 is <c>EHOSTDOWN</c>).</summary>
    private const int NoSpaceOnDevice = 28;

    /// <summary>Resolves the projects directory the snapshot lives in.</summary>
    private readonly IDataRootStore _roots;

    /// <summary>Files the adopted predecessor forward (<c>wizard-draft.json</c> to <c>wizard-draft.{id}.json</c>).</summary>
    private readonly System.Action<string, string> _writeMoved;

    /// <summary>Replaces one physical snapshot file atomically.</summary>
    private readonly System.Action<string, string> _writeSnapshot;

    /// <summary>The bound likeness's id - a field the strip can overwrite on a change, so it is read and written atomically (<see cref="PointsAt" />).</summary>
    private volatile string _likenessId;

    /// <summary>
    /// Whether the store serves the legacy shared file, because an earlier build's draft there
    /// could not be forwarded to the likeness's own file.
    /// </summary>
    private volatile bool _servingLegacy;

    /// <summary>The root whose shared draft has already been weighed under the current likeness, so a busy root is read once rather than on every strip rebuild.</summary>
    private string _legacyConsidered;

    /// <summary>The snapshot path this store may write over without reading it first (its own last write, or a path found empty).</summary>
    private string _claimed;

    /// <summary>The text this store last wrote or read at the snapshot path.</summary>
    private string _basis;

    /// <summary>
    /// The adoption the window has just taken back: the next save to its path claims the file
    /// rather than weighing it again.
    /// </summary>
    private FileDraftStore.Adoption _taken;

    /// <summary>
    /// Whether the most recent <see cref="Save" /> wrote its snapshot, or adopted the one on disk.
    /// </summary>
    public bool LastSaveLanded { get; private set; }

    /// <summary>The other copy's draft a save would have overwritten (<see cref="PersistedDraft" />, or null).</summary>
    /// <remarks>
    /// Holding the detour here - the coordinator's queue is the one thread that saves and the
    /// one thread that reads this - is what ties an adoption to the save that follows it.
    /// </remarks>
    public PersistedDraft AdoptedFromDisk { get; private set; }

    /// <summary>A store with no likeness identity: the snapshot keeps the shared file name.</summary>
    public FileDraftStore(IDataRootStore roots)
        : this(roots, null)
    {
    }

    /// <summary>The store that owns the likeness identity the draft is bound to, for naming the snapshot.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="roots" /> is null.</exception>
    public FileDraftStore(IDataRootStore roots, ILikenessIdentityStore likenesses)
        : this(roots, likenesses, null)
    {
    }

    /// <summary>Serializes the forward, the save, and the adoption's claim.</summary>
    private readonly object _gate = new();

    /// <summary>Which loaded instance is the adopted one, keyed by instance rather than by value.</summary>
    private readonly ConditionalWeakTable<PersistedDraft, Adoption> _adoptions = new();

    /// <summary>
    /// The store, with the two file operations it performs swapped for recording ones: proving the
    /// forward lands through one atomic replace, and a save that waited out a contended snapshot.
    /// </summary>
    internal FileDraftStore(IDataRootStore roots, ILikenessIdentityStore likenesses,
        System.Action<string, string> writeMoved, System.Action<string, string> writeSnapshot = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        _roots = roots;
        Likenesses = likenesses;
        _writeMoved = writeMoved ?? AtomicTextFile.Replace;
        _writeSnapshot = writeSnapshot ?? AtomicTextFile.Replace;
        _likenessId = Keyable(likenesses?.Current?.Id);
    }

    /// <summary>The store that names the snapshot, or null when the harness wrote under a bare directory.</summary>
    internal ILikenessIdentityStore Likenesses { get; }

    /// <summary>The likeness the current snapshot is bound to (absent when it is the legacy shared file).</summary>
    internal string LikenessId => _likenessId;

    /// <summary>
    /// Whether the current snapshot is the pre-per-likeness shared file (a likeness was never
    /// bound, or its id is not one <see cref="FileNameFor" /> keys by).
    /// </summary>
    internal bool ServesAnEarlierDraft => _servingLegacy;

    /// <summary>
    /// Whether the current snapshot is the bound likeness's own - the strip compares before it
    /// lets go of its own photographs, so it never re-points the draft out from under what it
    /// still shows (<see cref="Leave" />).
    /// </summary>
    internal bool PointsAt(string likenessId) =>
        !_servingLegacy && string.Equals(_likenessId, Keyable(likenessId), StringComparison.OrdinalIgnoreCase);

    /// <summary>The snapshot file name for a likeness id (the shared legacy name when it is not a fixed-shape one).</summary>
    internal static string FileNameFor(string likenessId)
    {
        string keyable = Keyable(likenessId);
        return keyable is null ? FileName : $"wizard-draft.{keyable}.json";
    }

    /// <summary>
    /// The id, when it is one to 64 ASCII letters, digits, dashes or underscores, else null.
    /// </summary>
    private static string Keyable(string likenessId) =>
        likenessId is { Length: > 0 and <= 64 } id &&
        id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? id
            : null;

    /// <summary>
    /// A draft was moved aside (unreadable, another build's, or another window's).
    /// </summary>
    /// <remarks>
    /// Raised from whichever thread happens to trigger it, while the window words it
    /// (<see cref="NoticeFor" />), so a handler that touches UI state must hop the dispatcher.
    /// </remarks>
    public event EventHandler<DraftSetAsideEventArgs> SetAside;

    /// <summary>
    /// A save could not write (<see cref="DraftSaveFailedEventArgs" />).
    /// </summary>
    /// <remarks>
    /// Hops the UI dispatcher like <see cref="SetAside" /> - the two share a handler, since
    /// they say the same thing through the same line.
    /// </remarks>
    public event EventHandler<DraftSaveFailedEventArgs> SaveFailed;

    /// <summary>The bound likeness's snapshot inside the projects directory, or null when the data-root store has nothing to resolve it to.</summary>
    private string SnapshotPath
    {
        get
        {
            string projects = _roots.Current?.ProjectsRoot;
            return projects is { Length: > 0 }
                ? Path.Combine(projects, _servingLegacy ? FileName : FileNameFor(_likenessId))
                : null;
        }
    }

    /// <summary>
    /// Where the current snapshot is kept (<see cref="SnapshotPath" />; null when there is no
    /// data root yet).
    /// </summary>
    public string Location => SnapshotPath;

    /// <summary>The line that follows <see cref="SetAside" />, naming the right reason.</summary>
    internal static string NoticeFor(DraftSetAsideReason reason) => reason switch
    {
        DraftSetAsideReason.Unopened => UnopenedNotice,
        DraftSetAsideReason.AnotherSet => AnotherSetNotice,
        _ => UnreadableNotice,
    };

    /// <summary>Writes the snapshot, replacing any earlier one this store claims.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="draft" /> is null.</exception>
    public void Save(PersistedDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        string path = SnapshotPath;
        if (path is null)
        {
            return;
        }

        DraftSetAsideEventArgs setAside = null;
        DraftSaveFailedEventArgs saveFailed = null;
        AdoptedFromDisk = null;
        bool write = true;

        // The gate covers the adoption's claim as well as the move aside: a save on another thread
        // slipping between them would either overwrite the draft the person chose (moving aside and
        // then writing over it leaves them with only their own start) or read as evidence that the
        // other window never wrote, and quietly drop the adoption (SaveOverAdopted's check).
        lock (_gate)
        {
            LastSaveLanded = false;
            Adoption taken = Interlocked.Exchange(ref _taken, null);
            if (taken is not null && string.Equals(taken.Path, path, StringComparison.Ordinal))
            {
                _claimed = path;
                _basis = taken.Text;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (!string.Equals(_claimed, path, StringComparison.Ordinal) && File.Exists(path))
                {
                    // The bound likeness's own file the first write of a fresh store would overwrite.
                    // After a first launch in two windows, ours is the one holding the sets.
                    if (TryReadSnapshot(path, out PersistedDraft onDisk, out string basis, out bool locked)
                        && onDisk is not null && KeepsTheOtherWindow(onDisk, draft))
                    {
                        AdoptedFromDisk = onDisk;
                        _adoptions.AddOrUpdate(onDisk,
                            new Adoption(path, basis, DraftSetAsideReason.Unopened));
                        LastSaveLanded = true;
                        write = false;
                    }
                    else if (locked)
                    {
                        // Held by the other writer: keep the snapshot and say so. A save nothing
                        // waited on is not lost for good - the next change-driven one reads the
                        // file again and writes once it lets go.
                        saveFailed = new DraftSaveFailedEventArgs(NotSavedSentence);
                        write = false;
                    }
                    else
                    {
                        setAside = MoveAside(path, DraftSetAsideReason.Unopened);
                        if (setAside is null)
                        {
                            saveFailed = new DraftSaveFailedEventArgs(NotSetAsideSentence);
                            write = false; // never write over an unset-aside draft
                        }
                    }
                }
                else if (AnotherWindowWrote(path, draft))
                {
                    // Another window's save landed after ours and holds more photographs: it is
                    // returned as an adoption instead of being written over.
                    LastSaveLanded = true;
                    write = false;
                }

                if (write)
                {
                    string text = AppJson.SerializeOptions(draft, Options);
                    _writeSnapshot(path, text);
                    _claimed = path;
                    _basis = text;
                    LastSaveLanded = true;
                }
            }
            catch (IOException ex)
            {
                saveFailed = new DraftSaveFailedEventArgs(IsDiskFull(ex) ? DiskFullSentence : NotSavedSentence);
            }
            catch (UnauthorizedAccessException)
            {
                saveFailed = new DraftSaveFailedEventArgs(NotSavedSentence);
            }
            catch (ArgumentException)
            {
                // A malformed path cannot be written; nothing to report.
            }
        }

        Raise(setAside);
        RaiseFailed(saveFailed);
    }

    /// <summary>Whether an I/O failure was the volume running out of space, rather than the various other ways a write goes wrong; see <see cref="Save" />.</summary>
    internal static bool IsDiskFull(IOException ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        int error = ex.HResult & 0xFFFF;
        bool fromWin32 = error is ErrorHandleDiskFull or ErrorDiskFull;
        bool isWin32HResult = (ex.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000); // HRESULT_FROM_WIN32
        bool directCode = ex.HResult == error; // a bare Win32 code

        return (fromWin32 && (isWin32HResult || (directCode && OperatingSystem.IsWindows())))
            || ex.HResult == NoSpaceOnDevice && !OperatingSystem.IsWindows();
    }

    /// <summary>
    /// Whether the snapshot on disk is another window's newer save, so the save in hand would only
    /// replace it.
    /// </summary>
    /// <remarks>
    /// The snapshot is one file shared by every window, and strip edits are individual saves: two
    /// windows one keystroke apart each hold a coherent draft, yet only the last save's survives -
    /// and the one reopening takes what is written. This store sees the other window's write as an
    /// external change: the snapshot is no longer the text the last save left.
    /// 
    /// Judged by the snapshot's own text rather than its timestamp, so a read that landed
    /// mid-write - malformed or short - cannot pass for one.
    /// </remarks>
    private bool AnotherWindowWrote(string path, PersistedDraft draft)
    {
        if (_basis is null)
        {
            return false;
        }

        RecordRead area = AtomicTextFile.TryRead(path);
        if (area.Outcome != RecordReadOutcome.Read || area.Text is null || string.Equals(area.Text, _basis, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            PersistedDraft onDisk = AppJson.DeserializeOptions<PersistedDraft>(area.Text, Options);
            if (onDisk is null || !KeepsTheOtherWindow(onDisk, draft))
            {
                return false;
            }

            AdoptedFromDisk = onDisk;
            _adoptions.AddOrUpdate(onDisk,
                new Adoption(path, area.Text, DraftSetAsideReason.AnotherSet));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Records the adoption being taken, so the save that answers it claims the file.
    /// </summary>
    internal void Taken(PersistedDraft adopted)
    {
        ArgumentNullException.ThrowIfNull(adopted);
        if (_adoptions.TryGetValue(adopted, out Adoption adoption))
        {
            Volatile.Write(ref _taken, adoption);
        }
    }

    /// <summary>
    /// Sets the adopted draft's file aside and then saves <paramref name="draft" /> in its place:
    /// the person chose their own set over the one the other window held.
    /// </summary>
    /// <remarks>
    /// Held to the file the adoption was taken from: if the other copy has written since, the
    /// file is left alone and nothing is saved.
    /// </remarks>
    internal void SaveOverAdopted(PersistedDraft draft, PersistedDraft adopted)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(adopted);
        DraftSetAsideEventArgs setAside = null;
        DraftSaveFailedEventArgs failed = null;
        bool deliver = false;
        lock (_gate)
        {
            LastSaveLanded = false;
            AdoptedFromDisk = null;
            string path = SnapshotPath;
            if (path is not null
                && _adoptions.TryGetValue(adopted, out Adoption adoption)
                && string.Equals(adoption.Path, path, StringComparison.Ordinal))
            {
                RecordRead area = AtomicTextFile.TryRead(path);
                if (area.Outcome == RecordReadOutcome.Read
                    && string.Equals(area.Text, adoption.Text, StringComparison.Ordinal))
                {
                    setAside = MoveAside(path, adoption.Reason);
                    deliver = setAside is not null;
                    failed = deliver ? null : new DraftSaveFailedEventArgs(NotSetAsideSentence);
                }
            }
        }

        Raise(setAside);
        RaiseFailed(failed);
        if (deliver)
        {
            Save(draft);
        }
    }

    /// <summary>
    /// Another window's draft is kept only when it holds more photographs than the one being
    /// saved; a draft with as many or fewer is written over.
    /// </summary>
    private static bool KeepsTheOtherWindow(PersistedDraft onDisk, PersistedDraft incoming) =>
        onDisk.Images.Count > incoming.Images.Count;

    /// <summary>Reads the snapshot if it is there and readable, recording its text as the basis.</summary>
    /// <param name="text">The snapshot's own text, for <see cref="AnotherWindowWrote" />.</param>
    /// <param name="locked">True when the snapshot could not be read because another process holds it.</param>
    private bool TryReadSnapshot(string path, out PersistedDraft draft, out string text, out bool locked)
    {
        draft = null;
        text = null;
        locked = false;
        RecordRead area = AtomicTextFile.TryRead(path);
        if (area.Outcome == RecordReadOutcome.Failed)
        {
            locked = true;
            return false;
        }

        if (area.Outcome != RecordReadOutcome.Read || string.IsNullOrEmpty(area.Text))
        {
            return false;
        }

        try
        {
            draft = AppJson.DeserializeOptions<PersistedDraft>(area.Text, Options);
            if (draft is null || !PersistedDraft.IsReadable(draft.FormatVersion))
            {
                draft = null;
                return false;
            }

            _basis = area.Text;
            text = area.Text;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the draft, or null when there is none or it cannot be trusted. A draft that cannot be
    /// trusted is never silently deleted: it is renamed aside, so the photos it saved can be
    /// reasoned about if a person asks.
    /// </summary>
    public PersistedDraft TryLoad()
    {
        string path = SnapshotPath;
        if (path is null)
        {
            return null;
        }

        PersistedDraft draft = null;
        List<DraftSetAsideEventArgs> setAside = [];
        lock (_gate)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(directory) || VolumePresence.IsMissing(directory) || !Directory.Exists(directory))
                {
                    return null;
                }

                if (Likenesses is not null && !string.Equals(_legacyConsidered, directory, StringComparison.Ordinal))
                {
                    _legacyConsidered = directory;
                    // A root without the mark may still hold an earlier build's shared draft:
                    // forward it to this likeness's file, and mark the root once no shared file
                    // is left there.
                    if (!File.Exists(Path.Combine(directory, MovedMarkerName)))
                    {
                        path = MoveTheEarlierDraft(directory, path, setAside);
                        string shared = Path.Combine(directory, FileName);
                        if (!_servingLegacy && !path.Equals(shared, StringComparison.Ordinal) && !File.Exists(shared))
                        {
                            MarkRoot(directory);
                        }
                    }
                }

                if (!File.Exists(path))
                {
                    _claimed = path;
                    return null;
                }

                _claimed = null;
                RecordRead area = AtomicTextFile.TryRead(path);
                if (area.Outcome == RecordReadOutcome.Failed)
                {
                    // Someone else owns the file. This window has done nothing wrong, so its temporary
                    // unreadability must not rename that process's valid draft.
                    return null;
                }

                if (area.Outcome != RecordReadOutcome.Read || string.IsNullOrEmpty(area.Text))
                {
                    _claimed = path;
                    return null;
                }

                _basis = area.Text;
                draft = AppJson.DeserializeOptions<PersistedDraft>(area.Text, Options);
                if (draft is null || !PersistedDraft.IsReadable(draft.FormatVersion))
                {
                    draft = null;
                    setAside.Add(MoveAside(path, DraftSetAsideReason.Unreadable));
                }
                else
                {
                    _claimed = path; // served by this window: its save replaces it in place
                }
            }
            catch (IOException)
            {
                // Genuinely transient churn (a sharing violation mid-restore, a volume between
                // settle checks): the file stays put and the next load can still try it, rather than
                // being renamed aside over a condition that has already passed.
            }
            catch (UnauthorizedAccessException)
            {
                // The file stays put; the next load can try it again.
            }
            catch (JsonException)
            {
                setAside.Add(MoveAside(path, DraftSetAsideReason.Unreadable));
            }
            catch (ArgumentException)
            {
                // The path cannot be resolved; there is nothing to load.
            }
        }

        foreach (DraftSetAsideEventArgs args in setAside)
        {
            Raise(args);
        }

        return draft;
    }

    /// <summary>Called by the caller when the restored draft failed its integrity check (wrong photos, soft start).</summary>
    public void SetAsideLoaded()
    {
        string path = SnapshotPath;
        if (path is null)
        {
            return;
        }

        DraftSetAsideEventArgs setAside = null;
        lock (_gate)
        {
            if (string.Equals(_claimed, path, StringComparison.Ordinal) && File.Exists(path))
            {
                setAside = MoveAside(path, DraftSetAsideReason.Unreadable);
            }
        }

        Raise(setAside);
    }

    /// <summary>
    /// The upgrade's one-time forward: the first bound look at a root could have an earlier
    /// build's <see cref="FileName" /> there, and its draft is moved to this likeness's own file.
    /// Returns the path to serve.
    /// </summary>
    private string MoveTheEarlierDraft(string directory, string path, List<DraftSetAsideEventArgs> setAside)
    {
        string legacy = Path.Combine(directory, FileName);
        if (path.Equals(legacy, StringComparison.Ordinal) || !File.Exists(legacy))
        {
            return path;
        }

        RecordRead old = AtomicTextFile.TryRead(legacy);
        if (old.Outcome != RecordReadOutcome.Read || string.IsNullOrEmpty(old.Text))
        {
            _servingLegacy = true;
            return legacy;
        }

        if (File.Exists(path))
        {
            RecordRead current = AtomicTextFile.TryRead(path);
            if (current.Outcome != RecordReadOutcome.Read)
            {
                // Another process occupies one side: the merge resumes once it lets go, so the
                // legacy draft waits under its own name until then.
                return path;
            }

            if (string.Equals(current.Text, old.Text, StringComparison.Ordinal))
            {
                TryDelete(legacy);
                return path;
            }

            if (Readable(current.Text) || !Readable(old.Text))
            {
                // The likeness's own draft wins: the legacy one is parked beside it.
                setAside.Add(MoveAside(legacy, DraftSetAsideReason.Unopened));
                return path;
            }

            // The legacy draft is readable and the likeness's own is not: the unreadable one is
            // set aside to make room. Where it cannot move, the legacy draft is served instead.
            DraftSetAsideEventArgs unreadable = MoveAside(path, DraftSetAsideReason.Unreadable);
            if (unreadable is null)
            {
                _servingLegacy = true;
                return legacy;
            }

            setAside.Add(unreadable);
        }

        try
        {
            _writeMoved(path, old.Text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        RecordRead moved = AtomicTextFile.TryRead(path);
        if (moved.Outcome == RecordReadOutcome.Read && string.Equals(moved.Text, old.Text, StringComparison.Ordinal))
        {
            TryDelete(legacy);
            return path;
        }

        // The copy did not land whole: drop what it left and serve the legacy draft again, so
        // the forward runs again on the next bound look.
        TryDelete(path);
        _servingLegacy = true;
        return legacy;
    }

    /// <summary>Marks the root as moved to per-likeness drafts, so its shared file is not forwarded again.</summary>
    private static void MarkRoot(string directory)
    {
        string mark = Path.Combine(directory, MovedMarkerName);
        if (!File.Exists(mark))
        {
            AtomicTextFile.TryReplace(mark, MovedMarkerText);
        }
    }

    /// <summary>Whether the text carries a draft this build can resume (the merge's own test).</summary>
    private static bool Readable(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        try
        {
            PersistedDraft draft = AppJson.DeserializeOptions<PersistedDraft>(text, Options);
            return draft is not null && PersistedDraft.IsReadable(draft.FormatVersion);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Deletes a file, ignoring one that cannot be deleted.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Re-aims the store at another likeness's snapshot. Returns where it left - with the text
    /// the old file still held when it was this store's own - or null when the snapshot path did
    /// not change.
    /// </summary>
    internal FileDraftStore.Departure Leave(string likenessId)
    {
        lock (_gate)
        {
            if (PointsAt(likenessId))
            {
                return null;
            }

            string old = SnapshotPath;
            string adopted = null;
            if (old is not null && string.Equals(_claimed, old, StringComparison.Ordinal) && _basis is not null)
            {
                // Our own copy, and still the file's own text: only then may it be removed later.
                RecordRead area = AtomicTextFile.TryRead(old);
                if (area.Outcome == RecordReadOutcome.Read && string.Equals(area.Text, _basis, StringComparison.Ordinal))
                {
                    adopted = _basis;
                }
            }

            bool legacy = _servingLegacy;
            _likenessId = Keyable(likenessId);
            _servingLegacy = false;
            if (Likenesses is not null && old is not null)
            {
                // Leaving the shared file for a likeness's own, or leaving for no keyable likeness,
                // marks the root as moved.
                if ((string.Equals(Path.GetFileName(old), FileName, StringComparison.Ordinal) && !legacy) || _likenessId is null)
                {
                    string directory = Path.GetDirectoryName(old);
                    if (directory is { Length: > 0 })
                    {
                        MarkRoot(directory);
                    }
                }
            }

            return string.Equals(SnapshotPath, old, StringComparison.Ordinal) ? null : new Departure(old, adopted);
        }
    }

    /// <summary>
    /// Whether the store has arrived at its new snapshot: the last save landed there unchanged,
    /// and the departed file is gone, or still holds exactly the text it was left with and is
    /// deleted now.
    /// </summary>
    internal bool Arrived(FileDraftStore.Departure left)
    {
        ArgumentNullException.ThrowIfNull(left);
        lock (_gate)
        {
            string path = SnapshotPath;
            if (path is null || !LastSaveLanded || AdoptedFromDisk is not null || _basis is null)
            {
                return false;
            }

            RecordRead area = AtomicTextFile.TryRead(path);
            if (area.Outcome != RecordReadOutcome.Read || !string.Equals(area.Text, _basis, StringComparison.Ordinal))
            {
                return false;
            }

            string leftPath = left.Path;
            if (leftPath is null)
            {
                return true;
            }

            RecordRead taken = AtomicTextFile.TryRead(leftPath);
            if (taken.Outcome == RecordReadOutcome.Absent)
            {
                return true;
            }

            if (left.Text is null || taken.Outcome != RecordReadOutcome.Read || !string.Equals(taken.Text, left.Text, StringComparison.Ordinal))
            {
                // Another instance's state, or a change the read could not name: left alone.
                return false;
            }

            // Still exactly what this store left there: remove it, and re-read rather than
            // trusting the delete.
            TryDelete(leftPath);
            return !File.Exists(leftPath);
        }
    }

    /// <summary>
    /// Deletes a removed likeness's snapshot - unless it is the store's current one, which is
    /// left to the strip - and its set-aside drafts.
    /// </summary>
    internal void ForgetDraftOf(string likenessId)
    {
        string keyable = Keyable(likenessId);
        string root = keyable is null ? null : _roots.Current?.ProjectsRoot;
        if (root is not { Length: > 0 })
        {
            return;
        }

        lock (_gate)
        {
            string path = Path.Combine(root, FileNameFor(keyable));
            if (!string.Equals(SnapshotPath, path, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(path);
            }
        }

        ForgetSetAsidesOf(keyable);
    }

    /// <summary>
    /// Deletes the likeness's set-aside drafts, leaving its own snapshot.
    /// </summary>
    internal void ForgetSetAsidesOf(string likenessId)
    {
        string keyable = Keyable(likenessId);
        string root = keyable is null ? null : _roots.Current?.ProjectsRoot;
        if (root is not { Length: > 0 })
        {
            return;
        }

        string prefix = $"wizard-draft.{keyable}.";
        string own = FileNameFor(keyable);
        List<string> files;
        try
        {
            files =
            [
                .. Directory.EnumerateFiles(root, prefix + "*")
                .Where(file => Path.GetFileName(file) is { } name
                    && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, own, StringComparison.OrdinalIgnoreCase))
            ];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable root: nothing to sweep.
            return;
        }

        lock (_gate)
        {
            foreach (string file in files)
            {
                TryDelete(file);
            }
        }
    }

    /// <summary>
    /// Renames the snapshot aside under a timestamped name no load looks for, numbering it when
    /// that name is taken; null when it could not be moved.
    /// </summary>
    private DraftSetAsideEventArgs MoveAside(string path, DraftSetAsideReason reason)
    {
        // The draft this window held is no longer its own, whether or not the move lands.
        _claimed = null;

        string directory = Path.GetDirectoryName(path)!;
        string label = reason switch
        {
            DraftSetAsideReason.Unopened => "unopened",
            DraftSetAsideReason.AnotherSet => "another",
            _ => "unreadable",
        };

        string moment = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
        for (int attempt = 1; attempt <= 100; attempt++)
        {
            string suffix = attempt == 1 ? string.Empty : $"-{attempt}";
            string name = $"{Path.GetFileNameWithoutExtension(path)}.{label}-{moment}{suffix}.json";
            string destination = Path.Combine(directory, name);
            try
            {
                // No overwrite: a name another window already used is never written over.
                File.Move(path, destination, false);
                _claimed = path;
                return new DraftSetAsideEventArgs(destination, reason);
            }
            catch (IOException) when (File.Exists(destination) && File.Exists(path))
            {
                // Another window moved THIS path aside a moment ago, minting the name this
                // window just tried; the next numbered name is this window's own.
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>Delivers a set-aside event: a failing handler does not undo it - the person's draft is set aside either way.</summary>
    /// <remarks>Runs on the thread that triggered the set-aside, which is why the window's
    /// handler hops the UI dispatcher.</remarks>
    private void Raise(DraftSetAsideEventArgs setAside)
    {
        if (setAside is null)
        {
            return;
        }

        try
        {
            this.SetAside?.Invoke(this, setAside);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Delivers a save failure: a failing handler does not undo it.</summary>
    private void RaiseFailed(DraftSaveFailedEventArgs failed)
    {
        if (failed is null)
        {
            return;
        }

        try
        {
            this.SaveFailed?.Invoke(this, failed);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Where a departure left the snapshot: the file, and the exact text it held when it was this store's own (a later sweep may delete the file only while it still holds that text).</summary>
    internal sealed record Departure(string Path, string Text);

    /// <summary>
    /// JSON options for the snapshot: the evaluation options, enums written by name in camel
    /// case, and the source-generated context first in the resolver chain; read-only once made.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        JsonSerializerOptions options = new(EvaluationJson.Options);
        options.TypeInfoResolverChain.Insert(0, AppJsonContext.Default);
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        options.MakeReadOnly();
        return options;
    }

    /// <summary>An adopted draft: the file it was read from, the exact text it held, and why it would be set aside.</summary>
    private sealed record Adoption(string Path, string Text, DraftSetAsideReason Reason);
}
