/*
 * Mirrors an open wizard draft into a draft store: every draft change takes a snapshot on the
 * calling thread and puts it in a single pending slot, and one background loop writes the newest
 * slot. Two locks split the work. The write gate guards the pending slot, the writer flag and the
 * running task. The save gate serialises every store write, restore, likeness move and final
 * write, and the write gate is only ever taken inside it, never the other way round. Likeness
 * events from a file store are queued and followed in order, either carrying the current drawing
 * to another likeness record or switching the draft to that likeness's saved work. A static weak
 * list of live instances lets process exit, project moves and closes find and write whatever each
 * instance still has pending.
 */
using DradeDor.Likeness;
using Calletec.Core.Common;
using Calletec.Core.Captions;
using Calletec.Core.Training;
using DradeDor.Navigation;
using DradeDor.Serialization;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace DradeDor.Wizard;

/// <summary>
/// Keeps an open project's work on disk. Takes a snapshot whenever the draft changes and
/// writes it off the thread that changed it, so a slow disk never waits on the interface.
/// </summary>
/// <remarks>
/// Every change supersedes the one before it, so only the newest snapshot is queued and a
/// single loop writes it. If that write fails, the thought stays pending and a later change
/// tries again.
/// </remarks>
public sealed class DraftAutosaver : IDisposable
{
    /// <summary>How long a close waits for a write that is already running.</summary>
    internal static readonly TimeSpan FlushBudget = TimeSpan.FromSeconds(2);

    /// <summary>How long a final write may wait for the save gate before giving up.</summary>
    internal static readonly TimeSpan FinalWriteBudget = TimeSpan.FromSeconds(30);

    /// <summary>Every live instance, so a forced close elsewhere can make its thoughts safe.</summary>
    private static readonly List<WeakReference<DraftAutosaver>> Live = new();
    /// <summary>
    /// Guards Live and _exitHooked. WhenWritten takes an instance's write gate inside it, but
    /// WriteEveryLiveAutosaver releases it before waiting on any instance.
    /// </summary>
    private static readonly object LiveGate = new();
    /// <summary>
    /// Makes the ProcessExit handler attach once per process rather than once per instance; read
    /// and set only under LiveGate.
    /// </summary>
    private static bool _exitHooked;

    private readonly IWizardProjectDraft _draft;
    private readonly IDraftStore _store;
    /// <summary>
    /// Probe used on restore to mark photographs missing; File.Exists unless a test supplies one.
    /// </summary>
    private readonly Func<string, bool> _fileExists;
    /// <summary>
    /// Null when the autosaver was built off the interface thread. Likeness changes then run on
    /// whatever thread raised them, and a likeness change is never refused for its thread.
    /// </summary>
    private readonly IUiDispatcher? _ui;
    /// <summary>
    /// Guards _pending, _writerRunning and _writing. It is held only for short reads and swaps,
    /// never around a store write.
    /// </summary>
    private readonly object _writeGate = new();
    /// <summary>
    /// Serialises every store save, restore and likeness move. WriteLatest holds it for each single
    /// write, so a move or close waits for that write to end.
    /// </summary>
    private readonly object _saveGate = new();
    /// <summary>
    /// Newest snapshot not yet known to be written. Each change replaces it, and a writer clears it
    /// only if the slot still holds the same object it wrote, so a change made during a write stays
    /// pending.
    /// </summary>
    private PersistedDraft? _pending;
    /// <summary>Likeness changes in the order they happened.</summary>
    private readonly object _followGate = new();
    /// <summary>
    /// Filled under _followGate by OnLikenessesChanged and drained by FollowEveryChange.
    /// </summary>
    private readonly Queue<LikenessesChangedEventArgs> _toFollow = new();
    /// <summary>
    /// True from the moment QueueSnapshot starts WriteLatest until that loop finds the slot empty
    /// or a write is refused; it stops a second loop from starting.
    /// </summary>
    private bool _writerRunning;
    /// <summary>
    /// Task of the most recent writer loop, awaited by Flush and returned by WhenWritten; it stays
    /// completed between loops.
    /// </summary>
    private Task _writing = Task.CompletedTask;
    /// <summary>
    /// Set while the autosaver itself pushes values into the draft, so the change events this
    /// raises are not queued as edits.
    /// </summary>
    private volatile bool _restoring;
    /// <summary>
    /// Set while one FollowTheLikeness call runs, so a nested or concurrent call only queues its
    /// change.
    /// </summary>
    private bool _following;
    /// <summary>
    /// Store location this draft last belonged to. Restore compares it with the current location to
    /// tell a reload in place from a move.
    /// </summary>
    private string? _memoryLocation;
    /// <summary>
    /// Set in Dispose before the final write; every handler and posted callback checks it and does
    /// nothing afterwards.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Fields this version of Calletec did not recognise, found in the file the draft was
    /// read from. They are carried back on every snapshot.
    /// </summary>
    private Dictionary<string, JsonElement>? _heldUnknownFields;
    /// <summary>
    /// A record's base model key that matched none of the draft's models.
    /// </summary>
    private string? _heldBaseModelKey;
    /// <summary>
    /// The model the draft resolved in place of _heldBaseModelKey. The key is written back only
    /// while the draft still holds this exact instance.
    /// </summary>
    private IBaseModelProfile? _heldInPlaceOf;
    /// <summary>Each photograph's own fields this version of Calletec did not recognise, carried back out the same way.</summary>
    private readonly ConditionalWeakTable<DraftImage, Dictionary<string, JsonElement>> _heldImageFields = new();

    /// <param name="fileExists">
    /// Reports whether a snapshot's source photograph is still on disk. Injectable so the load path is testable without touching the file system.
    /// </param>
    public DraftAutosaver(IWizardProjectDraft draft, IDraftStore store, Func<string, bool>? fileExists = null,
                          IUiDispatcher? ui = null)
    {
        // Both are required; fileExists and ui fall back to defaults below.
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(store);
        _draft = draft;
        _store = store;
        _fileExists = fileExists ?? File.Exists;
        // Captured once, on the thread that constructs the autosaver.
        _ui = ui ?? UiOfThisThread();
        // Runs before the handlers are attached, so nothing the first restore sets in the draft
        // reaches OnDraftChanged.
        RestoreIfEmpty();
        // All five draft events share one handler, and each queues a full snapshot.
        _draft.Changed += OnDraftChanged;
        _draft.ScalarChanged += OnDraftChanged;
        _draft.PhotographsStepChanged += OnDraftChanged;
        _draft.ChosenPartsChanged += OnDraftChanged;
        _draft.LikenessIdChanged += OnDraftChanged;
        // Likeness events are followed only for a FileDraftStore whose Likenesses is an
        // ILikenessIdentityStore; any other store gets no likeness handling.
        if (_store is FileDraftStore fileDraft)
            if (fileDraft.Likenesses is ILikenessIdentityStore owned)
            {
                owned.LikenessesChanged += OnLikenessesChanged;
                owned.LikenessChanging += OnLikenessChanging;
            }
        lock (LiveGate)
        {
            if (!_exitHooked)
            {
                // One static handler serves every instance through the Live list.
                AppDomain.CurrentDomain.ProcessExit += FlushEveryLiveAutosaver;
                _exitHooked = true;
            }
            // Collected instances are pruned on each registration, so the list does not grow with
            // dead entries.
            Live.RemoveAll(entry => !entry.TryGetTarget(out _));
            Live.Add(new WeakReference<DraftAutosaver>(this));
        }
    }

    /// <summary>
    /// Stops watching and writes whatever is pending.
    /// </summary>
    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;
        _draft.Changed -= OnDraftChanged;
        _draft.ScalarChanged -= OnDraftChanged;
        _draft.PhotographsStepChanged -= OnDraftChanged;
        _draft.ChosenPartsChanged -= OnDraftChanged;
        _draft.LikenessIdChanged -= OnDraftChanged;
        if (_store is FileDraftStore fileDraft)
            if (fileDraft.Likenesses is ILikenessIdentityStore owned)
            {
                owned.LikenessesChanged -= OnLikenessesChanged;
                owned.LikenessChanging -= OnLikenessChanging;
            }
        lock (LiveGate)
            Live.RemoveAll(entry => !entry.TryGetTarget(out var alive) || ReferenceEquals(alive, this));
        // Set before the final write, so SettleWhatTheStoreKept does not post an adoption into a
        // draft that is closing.
        _disposed = true;
        // Waits up to two seconds for a running write, then writes what is pending. The result is
        // ignored, so a timed-out close leaves the thought unwritten.
        WriteRemaining(FlushBudget);
    }

    /// <summary>
    /// The write already running or pending for <paramref name="draft"/>, so whatever moves
    /// the project can wait for it.
    /// </summary>
    internal static Task WhenWritten(IWizardProjectDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The first live instance watching this draft wins. With none, or with no writer started
        // yet, the task is already complete.
        lock (LiveGate)
            foreach (var reference in Live)
                if (reference.TryGetTarget(out var autosaver) && ReferenceEquals(autosaver._draft, draft))
                    lock (autosaver._writeGate)
                        return autosaver._writing;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes whatever the last change left pending, before the project moves.
    /// </summary>
    /// <returns><c>false</c> when a pending thought could not be written.</returns>
    internal static bool WriteBeforeAMove(IWizardProjectDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The reference is found under LiveGate, but the write happens after the lock is released,
        // so other instances are not held up.
        DraftAutosaver? autosaver = null;
        lock (LiveGate)
            foreach (var reference in Live)
                if (reference.TryGetTarget(out var candidate) && ReferenceEquals(candidate._draft, draft))
                {
                    autosaver = candidate;
                    break;
                }
        // A draft nobody autosaves has nothing pending and counts as written.
        return autosaver is null || autosaver.WriteWhatIsPending();
    }

    /// <summary>Writes the last pending thought; reports whether nothing is left pending.</summary>
    private bool WriteWhatIsPending()
    {
        // Waits up to 30 seconds for a running write or move to release the gate; on timeout the
        // pending thought is left in place and false is returned.
        if (!Monitor.TryEnter(_saveGate, FinalWriteBudget))
            return false;
        try
        {
            PersistedDraft? pending;
            // The slot is read under the write gate, but the save runs outside it, so
            // QueueSnapshot can still replace the slot meanwhile.
            lock (_writeGate)
                pending = _pending;
            if (pending is null)
                return true;
            SaveQuietly(pending);
            SettleWhatTheStoreKept(pending, closing: true);
            lock (_writeGate)
            {
                // Clears the slot only when the store reports the save landed and no newer
                // snapshot replaced it; a change made during the save makes this return false.
                if (_store is FileDraftStore file && file.LastSaveLanded && ReferenceEquals(_pending, pending))
                    _pending = null;
                return _pending is null;
            }
        }
        finally
        {
            Monitor.Exit(_saveGate);
        }
    }

    /// <remarks>
    /// A change of likeness is refused when it is asked for off the interface thread, or
    /// when the pending thought could not be written first.
    /// </remarks>
    private void OnLikenessChanging(object? sender, LikenessChangingEventArgs e)
    {
        // Likeness moves are managed only for a file store.
        if (_disposed || _store is not FileDraftStore)
            return;
        var waiting = _ui;
        // The pending write and the carry below read the draft, which happens only on the
        // interface thread.
        if (waiting is not null && !waiting.CheckAccess())
        {
            e.Refuse();
            return;
        }
        // The old likeness must get its pending work before the file's name can change.
        if (!WriteWhatIsPending())
        {
            e.Refuse();
            return;
        }
        if (_store is FileDraftStore file && file.ServesAnEarlierDraft)
        {
            // By what the file still serves: the drawing has to be carried there before
            // the file can move on.
            var pointsAt = file.LikenessId;
            if (pointsAt is not null)
            {
                // After the carry, the move goes ahead only if nothing is pending, the file no
                // longer serves an earlier draft, and it points at the likeness it was carried to.
                CarryTo(file, pointsAt);
                lock (_writeGate)
                    if (_pending is not null || file.ServesAnEarlierDraft || !file.PointsAt(pointsAt))
                        e.Refuse();
            }
        }
    }

    /// <remarks>
    /// Queues the change and follows it on the interface thread, in the order the changes
    /// happened.
    /// </remarks>
    private void OnLikenessesChanged(object? sender, LikenessesChangedEventArgs e)
    {
        if (_disposed)
            return;
        // Enqueued before choosing a thread, so posted and direct calls still drain the changes in
        // the order they were raised.
        lock (_followGate)
            _toFollow.Enqueue(e);
        var waiting = _ui;
        // Off the interface thread the drain is posted. With no dispatcher, it runs on the raising
        // thread.
        if (waiting is not null && !waiting.CheckAccess())
            waiting.Post(FollowEveryChange);
        else
            FollowEveryChange();
    }

    /// <summary>
    /// Runs the queued changes one at a time, in order. New ones queue up and join the loop
    /// rather than interleaving.
    /// </summary>
    private void FollowEveryChange()
    {
        while (true)
        {
            LikenessesChangedEventArgs e;
            lock (_followGate)
            {
                // While another call is following, this one returns and leaves the entry queued;
                // the running loop picks it up on its next pass.
                if (_following || !_toFollow.TryDequeue(out e!))
                    return;
                // The flag is claimed under the same lock as the dequeue, so two threads never
                // follow at once.
                _following = true;
            }
            try
            {
                FollowTheLikeness(e);
            }
            finally
            {
                // Cleared even if FollowTheLikeness throws. The exception still ends this loop, so
                // later entries wait for the next change to drain them.
                lock (_followGate)
                    _following = false;
            }
        }
    }

    private void FollowTheLikeness(LikenessesChangedEventArgs e)
    {
        // Needs a file store with a likeness store, as the constructor's subscription did.
        if (_disposed || _store is not FileDraftStore { Likenesses: not null } file)
            return;
        switch (e.Change)
        {
            // A likeness started with its pictures takes the current drawing along.
            case LikenessChange.Started when (e.StartedWith ?? LikenessParts.Pictures).HasFlag(LikenessParts.Pictures):
                // A null StartedWith counts as Pictures. A likeness started with no Pictures flag
                // falls through to SwitchTo and begins from its own, possibly empty, record.
                CarryTo(file, e.CurrentId);
                return;
            case LikenessChange.Started:
            case LikenessChange.Selected:
                SwitchTo(file, e.CurrentId);
                return;
            case LikenessChange.Forgotten:
                // The forgotten likeness may be the one the file still serves; then the
                // drawing is carried to the current one rather than its draft dropped.
                if (file.PointsAt(e.LikenessId))
                    CarryTo(file, e.CurrentId);
                else
                    file.ForgetDraftOf(e.LikenessId);
                // Set-asides of a forgotten likeness are dropped in both branches.
                file.ForgetSetAsidesOf(e.LikenessId);
                return;
        }
    }

    /// <summary>
    /// Moves the file to <paramref name="likenessId"/> and writes the current drawing there.
    /// A write that did not land leaves the thought pending and the move unfinished.
    /// </summary>
    private void CarryTo(FileDraftStore file, string likenessId)
    {
        lock (_saveGate)
        {
            // When Leave yields no departure, nothing is written and the move is not completed.
            var departure = file.Leave(likenessId);
            if (departure is null)
                return;
            // The snapshot taken here supersedes the pending one, which is dropped next so the
            // writer loop does not write it to the new likeness as well.
            var draft = TakeSnapshot();
            lock (_writeGate)
                _pending = null;
            // The save runs under the save gate, so the writer loop cannot interleave a write to
            // the old location.
            SaveQuietly(draft);
            SettleWhatTheStoreKept(draft, closing: false);
            // On failure the snapshot goes back to pending, but only if no newer change has filled
            // the slot, and Arrived is not called.
            if (!file.LastSaveLanded)
                lock (_writeGate)
                {
                    if (_pending is null)
                        _pending = draft;
                    return;
                }
            // Named only once the record is really there.
            file.Arrived(departure);
        }
    }

    /// <summary>
    /// The file follows the wizard to another likeness: the pending thought is written to
    /// the likeness it was made in, the draft is cleared, and the new likeness's own work
    /// is restored.
    /// </summary>
    private void SwitchTo(FileDraftStore file, string likenessId)
    {
        lock (_saveGate)
        {
            // Already on this likeness, so there is nothing to save or restore.
            if (file.PointsAt(likenessId))
                return;
            PersistedDraft? pending;
            lock (_writeGate)
            {
                // A fresh snapshot is taken rather than reusing the pending one, so the old
                // likeness gets the draft as it stands now, held fields included.
                pending = _pending is null ? null : TakeSnapshot();
                _pending = null;
            }
            // What is thought so far belongs to the likeness it was made in; it goes to that
            // file before the file's name changes.
            if (pending is not null)
            {
                SaveQuietly(pending);
                SettleWhatTheStoreKept(pending, closing: true);
                // A refused write keeps its thought only if nothing has come to the draft
                // since.
                if (!file.LastSaveLanded)
                    lock (_writeGate)
                    {
                        if (_pending is null)
                            _pending = pending;
                        return;
                    }
            }
            // Leave yielding nothing stops the switch with the old work already written.
            if (file.Leave(likenessId) is null)
                return;
            // A new draft over the same base models serves as a blank template. Applying its
            // snapshot empties the photographs and resets every setting, and it is disposed when
            // the method ends.
            using var fresh = new WizardProjectDraft(_draft.BaseModels);
            // Blanking the draft must not queue a save, which would write an empty record over the
            // new likeness.
            _restoring = true;
            try { TryApply(_draft, Snapshot(fresh), _fileExists); }
            finally { _restoring = false; }
            // What this version of Calletec did not recognise belonged to the old file; the
            // new record is its own.
            _heldUnknownFields = null;
            HoldUnknownBaseModelKey(null);
            // Loads the new likeness's record. When there is none, the draft stays blank.
            Restore();
        }
        // Outside the save gate, so the wizard's own writes are not waiting on it.
        if (_draft is WizardProjectDraft wizard)
            wizard.AdoptActiveRecipe();
    }

    /// <summary>
    /// Waits for the write already running, for up to <paramref name="timeout"/>.
    /// Returns <c>false</c> when the write did not finish in time.
    /// </summary>
    public bool Flush(TimeSpan timeout)
    {
        // The task is read under the write gate, but the wait runs outside it so the writer can
        // still take the gate.
        Task running;
        lock (_writeGate)
            running = _writing;
        // Waits only for a writer loop already running. After a refused write no loop runs, so
        // this returns true at once with a thought still pending.
        return running.Wait(timeout);
    }

    /// <summary>
    /// Waits for any write already running (giving up after <paramref name="flushTimeout"/>),
    /// then writes whatever is still pending.
    /// </summary>
    /// <remarks>
    /// When the running write did not finish in time, the final write waits up to
    /// <see cref="FinalWriteBudget"/> for the save gate; otherwise it does not wait for it.
    /// A timeout returns <c>false</c> with the thought still pending.
    /// </remarks>
    /// <returns><c>true</c> unless the save gate could not be taken.</returns>
    public bool WriteRemaining(TimeSpan flushTimeout)
    {
        // For example, a writer still running after two seconds gives flushed false, and the save
        // gate is then awaited for up to 30 seconds.
        var flushed = Flush(flushTimeout);
        if (flushed)
        {
            PersistedDraft? available;
            lock (_writeGate)
                available = _pending;
            // Nothing pending is the normal close.
            if (available is null)
                return true;
        }
        // With the writer finished, the gate is tried once without waiting. If a move or restore
        // holds it, the method returns false with the thought pending.
        if (!Monitor.TryEnter(_saveGate, flushed ? TimeSpan.Zero : FinalWriteBudget))
            return false;
        try
        {
            PersistedDraft? pending;
            lock (_writeGate)
                pending = _pending;
            if (pending is not null)
            {
                SaveQuietly(pending);
                SettleWhatTheStoreKept(pending, closing: true);
                // The slot is cleared only if the save landed and no newer snapshot replaced it
                // during the save.
                if (_store is FileDraftStore file && file.LastSaveLanded)
                    lock (_writeGate)
                        if (ReferenceEquals(_pending, pending))
                            _pending = null;
            }
            return true;
        }
        finally
        {
            Monitor.Exit(_saveGate);
        }
    }

    /// <summary>
    /// Writes whatever every instance still alive has pending; runs at process exit.
    /// </summary>
    public static void WriteEveryLiveAutosaver()
    {
        // Snapshot the live set under LiveGate, release it, then wait on the instances,
        // never while holding LiveGate.
        var waiting = new List<DraftAutosaver>();
        lock (LiveGate)
            foreach (var reference in Live)
                if (reference.TryGetTarget(out var autosaver))
                    waiting.Add(autosaver);
        // Instances are flushed one after another. Each may wait up to 2 s for its writer plus 30
        // s for its gate, so three stuck instances could hold exit for about 96 s.
        foreach (var autosaver in waiting)
            autosaver.WriteRemaining(FlushBudget);
    }

    /// <summary>
    /// Copies the draft's current settings and its project photographs into a persisted
    /// snapshot. Photographs are written in list order and with their include choice, even
    /// the ones left out.
    /// </summary>
    public static PersistedDraft Snapshot(IWizardProjectDraft draft) => SnapshotHolding(draft, null);

    /// <remarks>
    /// <paramref name="unknownOf"/> names each photograph's fields this version of Calletec
    /// did not recognise, so they are written back.
    /// </remarks>
    private static PersistedDraft SnapshotHolding(IWizardProjectDraft draft,
        Func<DraftImage, Dictionary<string, JsonElement>?>? unknownOf)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Settings are read once into locals, in the same order the record lists them.
        var subjectClass = draft.SubjectClass;
        var trigger = draft.Trigger;
        var descriptor = draft.Descriptor;
        var captionStyle = draft.CaptionStyle;
        var trainingSettings = draft.TrainingSettings;
        var images = new List<PersistedDraftImage>();
        // Each photograph's record is built from the draft's object at this moment. Public
        // Snapshot passes no unknownOf, so its records carry no unrecognised fields.
        images.AddRange(draft.Images.Select(image => new PersistedDraftImage(
            image.Analysis, image.Evaluation, image.Include, image.Caption, image.FramingOverride,
            image.PreparedPath, image.Choice, image.FacingOverride, image.IsFavourite, image.FrameSource)
        {
            UnknownFields = unknownOf?.Invoke(image)
        }));
        // Always written as format 2; TakenOut is copied to an array, so later draft edits do not
        // change the snapshot.
        return new PersistedDraft(
            subjectClass,
            trigger,
            descriptor,
            captionStyle,
            trainingSettings,
            images,
            TakenOut: draft.TakenOut.ToArray(),
            BaseModelKey: draft.BaseModel.Key,
            PhotographsStep: draft.PhotographsStep,
            FormatVersion: 2,
            LikenessId: draft.LikenessId,
            ModelRecipeKey: draft.ModelRecipeKey,
            ChosenParts: draft.ChosenParts);
    }

    /// <summary>
    /// Puts a snapshot into a draft: the settings first and the photographs last. A
    /// photograph whose recorded path is gone from the disk is kept but marked missing.
    /// </summary>
    public static bool TryApply(IWizardProjectDraft draft, PersistedDraft snapshot, Func<string, bool>? fileExists = null)
        => TryApplyHolding(draft, snapshot, fileExists, null);

    /// <param name="restoredAs">Called for each photograph as it is restored, with its record.</param>
    private static bool TryApplyHolding(IWizardProjectDraft draft, PersistedDraft snapshot,
                                        Func<string, bool>? fileExists, Action<DraftImage, PersistedDraftImage>? restoredAs)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(snapshot);
        // A photograph whose analysis or evaluation could not be understood cannot be read
        // back: dropping it would reopen a project with fewer photographs than were saved.
        if (snapshot.Images is null || snapshot.Images.Any(image => image?.Analysis is null || image.Evaluation is null))
            return false;
        // The probe given here is also what marks each restored photograph missing.
        var probe = fileExists ?? File.Exists;
        var restored = new List<DraftImage>(snapshot.Images.Count);
        // The list stays empty when no callback was given.
        var unrecognised = new List<(DraftImage Image, PersistedDraftImage Record)>(
            restoredAs is null ? 0 : snapshot.Images.Count);
        foreach (var item in snapshot.Images)
        {
            var image = new DraftImage(item.Analysis, item.Evaluation)
            {
                Caption = item.Caption ?? string.Empty,
                // A manual override is the user's own decision, so it survives a reopen unchanged.
                FramingOverride = item.FramingOverride,
                FacingOverride = item.FacingOverride,
                Include = item.Include,
                // A manual choice is the user's own decision, so it survives a reopen.
                Choice = item.Choice,
                IsFavourite = item.IsFavourite,
                IsMissing = !SourceFileExists(item.Evaluation.Path, probe),
                PreparedPath = item.PreparedPath,
                FrameSource = item.FrameSource,
            };
            restored.Add(image);
            if (restoredAs is not null)
                unrecognised.Add((image, item));
        }
        // The base model comes back by the record's key, falling back to the draft's default.
        var bases = ResolveBaseModel(draft, snapshot.BaseModelKey);
        // A WizardProjectDraft takes the model through its own restore method; other drafts get
        // the property set directly.
        if (draft is WizardProjectDraft wizard)
            wizard.RestoreBaseModel(bases);
        else
            draft.BaseModel = bases;
        draft.SubjectClass = snapshot.SubjectClass;
        draft.Trigger = snapshot.Trigger ?? string.Empty;
        draft.Descriptor = snapshot.Descriptor ?? string.Empty;
        draft.CaptionStyle = snapshot.CaptionStyle;
        // The recipe is kept only while the restored model is the one it was made for.
        draft.ModelRecipeKey = string.IsNullOrWhiteSpace(snapshot.BaseModelKey)
            || string.Equals(draft.BaseModel.Key, snapshot.BaseModelKey, StringComparison.Ordinal)
            ? snapshot.ModelRecipeKey : null;
        // A record without training settings restores the defaults of a new TrainingSettings.
        draft.TrainingSettings = snapshot.TrainingSettings ?? new TrainingSettings();
        draft.PhotographsStep = snapshot.PhotographsStep;
        draft.ChosenParts = snapshot.ChosenParts;
        draft.LikenessId = snapshot.LikenessId;
        // Before the photographs, so what is taken out is measured against them.
        draft.LoadTakenOut(snapshot.TakenOut ?? Array.Empty<string>());
        // Held image fields are registered before LoadImages, so they are in place once the
        // photographs reach the draft.
        foreach (var (image, item) in unrecognised)
            restoredAs!(image, item);
        draft.LoadImages(restored);
        return true;
    }

    /// <summary>
    /// The base model a snapshot's key names, when the draft knows one under that key;
    /// otherwise the draft's first model.
    /// </summary>
    private static IBaseModelProfile ResolveBaseModel(IWizardProjectDraft draft, string? key)
    {
        // Keys compare ordinally and case-sensitively; a null or empty key skips the search.
        if (!string.IsNullOrEmpty(key))
            foreach (var candidate in draft.BaseModels)
                if (string.Equals(candidate.Key, key, StringComparison.Ordinal))
                    return candidate;
        return draft.BaseModels[0];
    }

    /// <summary>
    /// Reports whether a record's source file is still there. A probe that throws counts
    /// as absent.
    /// </summary>
    internal static bool SourceFileExists(string? path, Func<string, bool>? probe = null)
        => Exists(probe ?? File.Exists, path);

    private static bool Exists(Func<string, bool> probe, string? path)
    {
        // A null or empty path is absent without calling the probe.
        if (string.IsNullOrEmpty(path))
            return false;
        try
        {
            // Any exception from the probe is caught below and reads as absent.
            return probe(path!);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A new data root was committed: a draft with photographs is written there, an empty
    /// one restores what the new root holds.
    /// </summary>
    public void OnDataRootCommitted()
    {
        if (_disposed)
            return;
        // A draft that already has photographs is never overwritten by the new root; its work is
        // written there instead.
        if (_draft.Images.Count > 0)
        {
            // Remembering the new root first means a later Restore sees the draft as still in
            // place, not moved.
            BelongsHere();
            QueueSnapshot();
            return;
        }
        RestoreIfEmpty();
    }

    /// <summary>Remembers the store's current location as the one this draft belongs to.</summary>
    private void BelongsHere()
    {
        // Taken under the save gate, so a restore in progress does not see the location change
        // halfway.
        lock (_saveGate)
            _memoryLocation = _store.Location;
    }

    /// <summary>
    /// Brings this project's work back when the draft has no photographs of its own. A
    /// draft with photographs only remembers where it lives.
    /// </summary>
    public void RestoreIfEmpty()
    {
        if (_disposed)
            return;
        // Photographs already in the draft are never loaded over.
        if (_draft.Images.Count > 0)
        {
            BelongsHere();
            return;
        }
        lock (_saveGate)
        {
            // What the file has wins over a pending thought; the thought is queued again
            // only when the restore brought nothing back.
            bool pending;
            // The slot is emptied before the restore, so the writer cannot save the old thought
            // over the record being read.
            lock (_writeGate)
            {
                pending = _pending is not null;
                _pending = null;
            }
            // When nothing was restored, the draft is snapshotted again as it now stands; the
            // dropped object is not reused.
            if (!Restore() && pending)
                QueueSnapshot();
        }
    }

    /// <remarks>
    /// While restoring, the draft's change notifications are not saved over the record.
    /// </remarks>
    private void LoadTakenOutRestoring(IEnumerable<string> stems)
    {
        _restoring = true;
        try { _draft.LoadTakenOut(stems); }
        finally { _restoring = false; }
    }

    /// <returns>Whether the restore loaded photographs into the draft.</returns>
    private bool Restore()
    {
        // stillHere is true only when the store sits at the same non-null location the draft last
        // belonged to, such as a second restore after an unchanged data root.
        var location = _store.Location;
        var file = _memoryLocation;
        var stillHere = location is not null && string.Equals(location, file, StringComparison.Ordinal);
        // The location is remembered before loading, so a failed or empty load still counts as
        // having been here.
        _memoryLocation = location;
        // No record at all.
        var snapshot = _store.TryLoad();
        if (snapshot is null)
        {
            // Moved to a location with no record: what was taken out belongs to the old one.
            if (!stillHere && _draft.TakenOut.Count > 0)
                LoadTakenOutRestoring(Array.Empty<string>());
            return false;
        }
        if (snapshot.Images is { Count: 0 })
        {
            // A record without photographs still carries what this version did not
            // recognise, the likeness it names and what was taken out.
            HoldUnknownBaseModelKey(snapshot.BaseModelKey);
            _heldUnknownFields = snapshot.UnknownFields;
            // The record's likeness is taken only when the draft names none, and _restoring keeps
            // that from queuing a save.
            if (_draft.LikenessId is null && snapshot.LikenessId is { } held)
            {
                _restoring = true;
                try
                {
                    _draft.LikenessId = held;
                }
                finally
                {
                    _restoring = false;
                }
            }
            // Taken-out stems are replaced only after a move, and only when the two sets differ.
            if (!stillHere && !_draft.TakenOut.SetEquals(snapshot.TakenOut ?? Array.Empty<string>()))
                LoadTakenOutRestoring(snapshot.TakenOut ?? Array.Empty<string>());
            return false;
        }
        var restored = false;
        _restoring = true;
        try
        {
            // Apply failures of these two exception types count as an unreadable record, as does a
            // false result.
            restored = TryApplyHolding(_draft, snapshot, _fileExists, HoldImageFields);
        }
        catch (ArgumentException)
        {
            // A record this runtime cannot read back.
        }
        catch (InvalidOperationException)
        {
            // A record this runtime cannot read back.
        }
        finally
        {
            _restoring = false;
        }
        if (!restored)
        {
            // Set aside, not read around, so the next save does not overwrite it with
            // fields dropped.
            _store.SetAsideLoaded();
            return false;
        }
        // What this version of Calletec did not recognise in the record: carried back on the
        // next snapshot.
        HoldUnknownBaseModelKey(snapshot.BaseModelKey);
        _heldUnknownFields = snapshot.UnknownFields;
        return true;
    }

    /// <summary>Carries back what the record held for a photograph's own fields this version did not recognise.</summary>
    private void HoldImageFields(DraftImage image, PersistedDraftImage record)
    {
        // Empty dictionaries are not stored. The table is keyed by the image instance, so its
        // entry goes when that photograph is collected, and a replacement image does not inherit
        // it.
        if (record.UnknownFields is { Count: > 0 } unknown)
            _heldImageFields.AddOrUpdate(image, unknown);
    }

    /// <summary>What this version of Calletec did not recognise in a photograph's record, for the next snapshot.</summary>
    private Dictionary<string, JsonElement>? HeldImageFields(DraftImage image)
        => _heldImageFields.TryGetValue(image, out var held) ? held : null;

    /// <summary>Remembers a base model key this version did not resolve, against the model that stands in for it.</summary>
    private void HoldUnknownBaseModelKey(string? key)
    {
        // Called after the draft has resolved its model. For example, a record key with no match
        // leaves the draft on its first model, whose key differs, so the unmatched key is held
        // against that model. A matching or empty key clears the hold.
        if (!string.IsNullOrEmpty(key) && !string.Equals(_draft.BaseModel.Key, key, StringComparison.Ordinal))
        {
            _heldBaseModelKey = key;
            _heldInPlaceOf = _draft.BaseModel;
        }
        else
        {
            _heldBaseModelKey = null;
            _heldInPlaceOf = null;
        }
    }

    /// <summary>
    /// Queues a snapshot for any change that does not come from a restore.
    /// </summary>
    private void OnDraftChanged(object? sender, EventArgs e)
    {
        // Changes raised while the autosaver writes into the draft itself are not saved.
        if (_restoring)
            return;
        QueueSnapshot();
    }

    private PersistedDraft TakeSnapshot()
    {
        // Snapshot-level unrecognised fields replace whatever SnapshotHolding left in that member.
        var snapshot = SnapshotHolding(_draft, HeldImageFields) with
        {
            // What this version of Calletec did not recognise is written back.
            UnknownFields = _heldUnknownFields,
        };
        // The key of a model this version did not recognise, back where the file had it:
        // only while the model is the one it stood in for.
        var key = _heldBaseModelKey;
        if (key is not null)
        {
            // Compared by reference, so once a snapshot sees any other model, the held key is
            // dropped for good.
            if (ReferenceEquals(_draft.BaseModel, _heldInPlaceOf))
                snapshot = snapshot with { BaseModelKey = key };
            else
                (_heldBaseModelKey, _heldInPlaceOf) = (null, null);
        }
        return snapshot;
    }

    /// <summary>
    /// Replaces the pending snapshot and starts a writer if none is running. Called from the
    /// interface thread, where the draft is read.
    /// </summary>
    private void QueueSnapshot()
    {
        // The draft is read outside the write gate; only the slot swap and writer start are
        // locked.
        var snapshot = TakeSnapshot();
        lock (_writeGate)
        {
            // A snapshot nobody has started writing is replaced outright and never written.
            _pending = snapshot;
            if (_writerRunning)
                return;
            _writerRunning = true;
            // The writer loop runs on the thread pool, off the calling thread.
            _writing = Task.Run(WriteLatest);
        }
    }

    /// <summary>Writes pending snapshots until none are left. Only one runs at a time.</summary>
    private void WriteLatest()
    {
        while (true)
        {
            // Every write under the save gate, so whatever else moves the project's files
            // waits for it.
            lock (_saveGate)
            {
                PersistedDraft snapshot;
                lock (_writeGate)
                {
                    // The loop ends and clears its flag under the same lock QueueSnapshot uses, so
                    // a snapshot queued right after this starts a new loop and is not lost.
                    if (_pending is null)
                    {
                        _writerRunning = false;
                        break;
                    }
                    // The slot is left set until after the save, so a close or WriteBeforeAMove
                    // still finds it pending.
                    snapshot = _pending;
                }
                SaveQuietly(snapshot);
                SettleWhatTheStoreKept(snapshot, closing: false);
                // A refused write keeps its thought pending for the next change.
                if (_store is FileDraftStore file && !file.LastSaveLanded)
                    lock (_writeGate)
                    {
                        _writerRunning = false;
                        break;
                    }
                lock (_writeGate)
                {
                    // A snapshot queued during this save replaced the slot and stays pending for
                    // the next pass.
                    if (ReferenceEquals(_pending, snapshot))
                        _pending = null;
                }
            }
        }
    }

    /// <summary>
    /// Completes what the store adopted from disk: a snapshot with photographs is saved over
    /// the adopted record; an empty one, outside a close, takes the adopted record into the
    /// draft on the interface thread.
    /// </summary>
    private void SettleWhatTheStoreKept(PersistedDraft saved, bool closing)
    {
        // Acts only when the file store reports a record it adopted from disk.
        if (_store is FileDraftStore file && file.AdoptedFromDisk is { } adopted)
        {
            if (saved.Images.Count > 0)
            {
                SaveOverAdoptedQuietly(file, saved, adopted);
                return;
            }
            // A close, or an instance already disposed, never pulls the adopted record into the
            // draft.
            if (closing || _disposed)
                return;
            var waiting = _ui;
            if (waiting is not null && !waiting.CheckAccess())
            {
                // The draft is read and written only on the interface thread, so off it the
                // adoption is posted there.
                waiting.Post(() => AdoptIntoTheEmptyDraft(file, adopted));
                return;
            }
            AdoptIntoTheEmptyDraft(file, adopted);
        }
    }

    /// <summary>
    /// Saves over the adopted record without throwing.
    /// </summary>
    private static void SaveOverAdoptedQuietly(FileDraftStore file, PersistedDraft saved, PersistedDraft adopted)
    {
        // Any exception is swallowed, so the writer loop and final writes go on.
        try { file.SaveOverAdopted(saved, adopted); }
        catch (Exception) { }
    }

    /// <remarks>
    /// Only while the draft is still empty; work that arrived in the meantime is written
    /// instead.
    /// </remarks>
    private void AdoptIntoTheEmptyDraft(FileDraftStore file, PersistedDraft adopted)
    {
        if (_disposed)
            return;
        // This can run later than it was posted, so the draft is checked again here.
        if (_draft.Images.Count > 0)
        {
            // Work arrived in the meantime; the next write settles.
            QueueSnapshot();
            return;
        }
        var ours = false;
        _restoring = true;
        // A record these two exception types or a false result reject is simply not adopted;
        // unlike Restore, nothing is set aside.
        try { ours = TryApplyHolding(_draft, adopted, _fileExists, HoldImageFields); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        finally { _restoring = false; }
        if (!ours)
            return;
        // The store is told only after the draft really holds the record.
        file.Taken(adopted);
        // The same bookkeeping as Restore.
        HoldUnknownBaseModelKey(adopted.BaseModelKey);
        _heldUnknownFields = adopted.UnknownFields;
        // A further save is queued only when the draft no longer serialises to the adopted record,
        // for example after its recipe was dropped because its model key did not resolve.
        if (!Holds(adopted))
            QueueSnapshot();
    }

    /// <summary>Whether the draft now serialises to the same record the file holds, so nothing changed.</summary>
    private bool Holds(PersistedDraft adopted)
    {
        // Both sides are set to format 2, so a record written in an older format does not count as
        // a change by version alone.
        var ours = TakeSnapshot() with { FormatVersion = 2 };
        var theirs = adopted with { FormatVersion = 2 };
        // Compared as JSON text using the file store's own options, so equal records give equal
        // strings.
        return string.Equals(AppJson.SerializeOptions(ours, FileDraftStore.Options), AppJson.SerializeOptions(theirs, FileDraftStore.Options),
            StringComparison.Ordinal);
    }

    /// <remarks>
    /// An autosaver created on the interface thread gets the dispatcher the interface runs
    /// on; one created anywhere else gets none.
    /// </remarks>
    private static AvaloniaUiDispatcher? UiOfThisThread()
        => global::Avalonia.Threading.Dispatcher.FromThread(Thread.CurrentThread) is not null
            ? new AvaloniaUiDispatcher()
            : null;

    /// <summary>
    /// ProcessExit handler, attached once for all instances by the constructor.
    /// </summary>
    private static void FlushEveryLiveAutosaver(object? sender, EventArgs e) => WriteEveryLiveAutosaver();

    private void SaveQuietly(PersistedDraft snapshot)
    {
        try
        {
            // Any exception is swallowed. Callers with a file store learn whether the save landed
            // from LastSaveLanded.
            _store.Save(snapshot);
        }
        catch (Exception)
        {
            // The next change tries again.
        }
    }
}
