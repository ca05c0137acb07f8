/*
 * Keeps the chosen data root in a JSON record under the app data root and serves it back through
 * IDataRootStore. Reads are lazy: each getter calls EnsureLoaded, which re-parses the record only
 * when the file stamp in _readFrom no longer matches. On load it also judges once whether the root
 * was made by the app and repairs access. A save builds a DataRootRecord from the new layout and
 * the cached state, replaces the file atomically, and then updates both the cache and the stamp,
 * so the instance's own writes are not read back as changes.
 */
using DradeDor.FirstRun;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// The default members let a store implement only Current and Save: the chosen-models and committed
/// variants fall back to Save, the extra answers report null or false, and refusal notes are
/// dropped.
/// </summary>
public interface IDataRootStore
{
    DataRootLayout? Current { get; }

    void Save(DataRootLayout layout);

    /// <summary>
    /// The commit's variant for models that were just chosen. Plain
    /// <see cref="Save"/> is used where no such choice was made.
    /// </summary>
    void SaveWithChosenModels(DataRootLayout layout)
    {
        Save(layout);
    }

    /// <summary>
    /// The commit's variant that also records whether the root was made by Calletec.
    /// </summary>
    void SaveCommitted(DataRootLayout layout, bool madeByCalletec) => Save(layout);

    /// <summary>
    /// The remembered answer to "is this folder Calletec's?" — null for a save that
    /// did not answer it.
    /// </summary>
    bool? MadeByCalletec => null;

    /// <summary>Whether keeping the root also kept the work already in it.</summary>
    bool ModelsKept => false;

    string? PreviousRoot => null;

    string? OfferedAfterReset => null;

    /// <summary>
    /// Records that access to a root was refused. <paramref name="reason"/> is the
    /// refusal's own words (<see cref="DataRootAccess.LogLine(string,string,DateTimeOffset)"/>);
    /// the store decides the destination.
    /// </summary>
    internal void NoteAccessRefused(string folder, string reason)
    {
    }
}

public sealed class JsonDataRootStore : IDataRootStore
{
    private readonly IAppDataPaths _paths;
    private DataRootLayout? _current;
    private string? _previous;
    private bool _modelsKept;
    private bool? _madeByCalletec;
    private DataRootRecord? _record;
    private FileStampCache _readFrom;

    public JsonDataRootStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    /// <summary>
    /// Read through SetupReset on every access rather than cached; each successful Save clears it.
    /// </summary>
    public string? OfferedAfterReset => SetupReset.ReadOfferedFolder(_paths);

    public string? PreviousRoot
    {
        get
        {
            EnsureLoaded();
            return _previous;
        }
    }

    public bool ModelsKept
    {
        get
        {
            EnsureLoaded();
            return _modelsKept;
        }
    }

    public bool? MadeByCalletec
    {
        get
        {
            EnsureLoaded();
            return _madeByCalletec;
        }
    }

    public DataRootLayout? Current
    {
        get
        {
            EnsureLoaded();
            return _current;
        }
    }

    internal string AccessLogPath => Path.Combine(_paths.Root, "setup", "data-root-access.log");

    // The access log is capped so that it can never grow without bound.
    private const long MaxAccessLogBytes = 64 * 1024;

    public void Save(DataRootLayout layout)
    {
        Save(layout, markModelsChosen: false, madeByCalletec: null);
    }

    public void SaveWithChosenModels(DataRootLayout layout)
    {
        Save(layout, markModelsChosen: true, madeByCalletec: null);
    }

    public void SaveCommitted(DataRootLayout layout, bool madeByCalletec)
    {
        Save(layout, markModelsChosen: false, madeByCalletec: madeByCalletec);
    }

    void IDataRootStore.NoteAccessRefused(string folder, string reason)
    {
        // Best-effort: the trace must never fault a launch.
        try
        {
            var path = AccessLogPath;
            // Once the log has reached the cap, further refusals are not recorded.
            if (File.Exists(path) && new FileInfo(path).Length >= MaxAccessLogBytes)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(
                path, DataRootAccess.LogLine(folder, reason, DateTimeOffset.UtcNow) + Environment.NewLine);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void Save(DataRootLayout layout, bool markModelsChosen, bool? madeByCalletec)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Example: the instance holds layout A, another writer replaces the record with B, and a
        // caller saves A again. EnsureLoaded reloads B, carriedOver A differs from _current B and
        // equals the layout, so nothing is written and B stays. The check applies only when a read
        // was already held before this call.
        var carriedOver = _current;
        // A layout that was replaced on disk by another writer is not written back
        // over that newer record.
        var read = _readFrom.Holds;
        EnsureLoaded();
        if (read && carriedOver is not null && _current is not null &&
            !carriedOver.Equals(_current) && layout.Equals(carriedOver))
        {
            return;
        }
        var previous = _previous;
        // The old root becomes the previous root only when the root moves; a save to the same root
        // keeps the earlier previous value.
        if (_current is { } current && !HostPaths.AreEqual(current.Root, layout.Root))
        {
            previous = current.Root;
        }
        // Computed before the record is built, so the written answer and the
        // in-memory answer are one.
        bool? modelsKept = layout.ModelsOverride is not null
            ? !markModelsChosen && KeptAcross(layout)
            : null;
        // A save that is not told keeps what is known for the same root.
        var markedMade = madeByCalletec ?? (_current is not null &&
            HostPaths.AreEqual(_current.Root, layout.Root) ? _madeByCalletec : null);
        // A null models-kept answer is written as null, while the cached flag reads it as false.
        var record = new DataRootRecord(
            layout.Root,
            layout.ModelsOverride,
            previous,
            layout.RuntimeOverride,
            modelsKept,
            markedMade);
        var text = record.ToJson();
        var path = FilePath();
        AtomicTextFile.Replace(path, text);
        SetupReset.ForgetOfferedFolder(_paths);
        _current = layout;
        _previous = previous;
        _modelsKept = modelsKept.GetValueOrDefault();
        _madeByCalletec = markedMade;
        _record = record;
        // The stamp of this write is recorded so the next EnsureLoaded does not re-read it.
        _readFrom.Wrote(path, text);
    }

    /// <summary>
    /// Example for a moved root: going from C:\A with no models override to D:\B with override
    /// C:\A\models makes samePlace false, so the models count as kept. On the same root they count
    /// as kept only when the override is unchanged and they were kept before.
    /// </summary>
    private bool KeptAcross(DataRootLayout layout)
    {
        if (_current is not { } current)
        {
            return false;
        }
        var samePlace = current.ModelsOverride is { } old &&
            HostPaths.AreEqual(old, layout.ModelsOverride!);
        return HostPaths.AreEqual(current.Root, layout.Root) ? samePlace && _modelsKept : !samePlace || _modelsKept;
    }

    private void EnsureLoaded()
    {
        var path = FilePath();
        // The record is only re-read when its file stamp has changed.
        if (_readFrom.StillDescribes(path))
        {
            return;
        }
        var read = AtomicTextFile.TryRead(path);
        // A refused read leaves the cached state and stamp untouched, so the next access tries
        // again.
        if (read.Outcome == RecordReadOutcome.Failed)
        {
            return;
        }
        if (_readFrom.Took(read))
        {
            if (read.Outcome == RecordReadOutcome.Read)
            {
                (_current, _previous, _modelsKept) = Parse(read.Text!);
                // _record is kept only alongside a parsed layout, and DecideOnce needs it before
                // it can write an answer.
                _record = _current is null ? null : DataRootRecord.Parse(read.Text!);
                _madeByCalletec = _record?.MadeByCalletec;
                if (_current is { } found)
                {
                    // An unanswered root is judged once and the answer is recorded.
                    if (_madeByCalletec is null &&
                        Directory.Exists(found.Root) &&
                        DataRootAccess.JudgeRoot(found.Root, true) is { } judged and not DataRootAccess.RootVerdict.Unknown)
                    {
                        DecideOnce(path, judged == DataRootAccess.RootVerdict.Whole);
                    }
                    // Repair runs on every reload of a found record. A root with no answer is
                    // treated as not made by the app, and any trouble reported goes to the access
                    // log.
                    if (DataRootAccess.Repair(found, _madeByCalletec ?? false) is { } trouble)
                    {
                        ((IDataRootStore)this).NoteAccessRefused(found.Root, trouble);
                    }
                }
            }
            else
            {
                // Any other outcome means there is no record, so every cached answer is reset.
                _current = null;
                _previous = null;
                _modelsKept = false;
                _madeByCalletec = null;
                _record = null;
            }
        }
    }

    private void DecideOnce(string path, bool made)
    {
        // Remembered before the write is attempted, so an unwritable record does
        // not cause the root to be judged again by this instance.
        _madeByCalletec = made;
        // With no record held there is nothing to rewrite, so the answer stays in memory only.
        if (_record is not { } decided)
        {
            return;
        }
        // Only the answer changes in the copied record; the stamp is then updated so this write is
        // not read back as a change.
        var settled = decided with { MadeByCalletec = made };
        var text = settled.ToJson();
        try
        {
            AtomicTextFile.Replace(path, text);
            _record = settled;
            _readFrom.Wrote(path, text);
        }
        catch (IOException)
        {
            // The answer stays in the instance's memory.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// An unparsable record, or any path the path API rejects, gives the empty triple, so such a
    /// record reads as having no root.
    /// </summary>
    private static (DataRootLayout? Layout, string? Previous, bool ModelsKept) Parse(string text)
    {
        var record = DataRootRecord.Parse(text);
        if (record is null)
        {
            return (null, null, false);
        }
        try
        {
            var models = ReadablePath(record.Models);
            var previous = ReadablePath(record.Previous);
            // A record that stated its own answer keeps that one.
            var stated = models is not null && (record.ModelsKept ?? KeptByAnEarlierChange(models, previous));
            // Models count as kept only when a models override exists: a stated answer wins, and
            // otherwise KeptByAnEarlierChange decides.
            return (
                DataRootLayout.For(record.Root, models, ReadablePath(record.Runtime)),
                previous,
                stated);
        }
        catch (ArgumentException)
        {
            return (null, null, false);
        }
        catch (NotSupportedException)
        {
            return (null, null, false);
        }
        catch (PathTooLongException)
        {
            return (null, null, false);
        }
    }

    /// <summary>
    /// Example: models D:\Old\models with previous D:\Old gives true; with no previous root it
    /// gives false.
    /// </summary>
    private static bool KeptByAnEarlierChange(string models, string? previous) =>
        previous is not null && HostPaths.AreEqual(models, Path.Combine(previous, "models"));

    /// <summary>
    /// Blank text becomes null. Other text is made absolute, with relative values resolved against
    /// the process's current directory, and a path the API cannot handle also gives null instead of
    /// throwing.
    /// </summary>
    private static string? ReadablePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        try
        {
            return Path.GetFullPath(value);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (PathTooLongException)
        {
            return null;
        }
    }

    private string FilePath() => DataRootRecord.PathIn(_paths.Root);
}
