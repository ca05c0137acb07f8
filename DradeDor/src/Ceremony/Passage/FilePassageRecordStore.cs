/*
 * Keeps the passage record in <appdata>/passage.json, written whole through AtomicTextFile. The
 * file is read once when the store is made; a file that is there but cannot be read or parsed
 * makes the store unreadable until it is set aside (renamed with a time stamp) or replaced.
 */
using System.Globalization;
using System.Text.Json;
using DradeDor.Serialization;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Ceremony.Passage;

public sealed class FilePassageRecordStore : IPassageRecordStore
{
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private PassageRecord? _current;
    private bool _unreadable;

    public FilePassageRecordStore(IAppDataPaths paths, TimeProvider? time = null)
        : this(Path.Combine((paths ?? throw new ArgumentNullException(nameof(paths))).Root, "passage.json"), time)
    {
    }

    internal FilePassageRecordStore(string path, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _time = time ?? TimeProvider.System;
        Load();
    }

    public PassageRecord? Current
    {
        get { lock (_gate) return _current; }
    }

    public bool IsUnreadable
    {
        get { lock (_gate) return _unreadable; }
    }

    public event EventHandler? Changed;

    public void Begin(PassageRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        AtomicTextFile.Replace(_path, AppJson.SerializeOptions(record, AppJson.Options));
        lock (_gate)
        {
            _current = record;
            _unreadable = false;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        if (!AtomicTextFile.TryDelete(_path))
        {
            return;
        }
        lock (_gate)
        {
            _current = null;
            _unreadable = false;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool SetAsideUnreadable()
    {
        lock (_gate)
        {
            if (!_unreadable)
            {
                return true;
            }
        }
        try
        {
            var stamp = _time.GetUtcNow().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            File.Move(_path, $"{_path}.unreadable-{stamp}", overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        lock (_gate)
        {
            _current = null;
            _unreadable = false;
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void Load()
    {
        var read = AtomicTextFile.TryRead(_path);
        if (read.Outcome == RecordReadOutcome.Absent)
        {
            return;
        }
        try
        {
            _current = read.Outcome == RecordReadOutcome.Read
                ? AppJson.DeserializeOptions<PassageRecord>(read.Text!, AppJson.Options)
                : null;
        }
        catch (JsonException)
        {
            _current = null;
        }
        _unreadable = _current is null || string.IsNullOrWhiteSpace(_current.ProjectPath);
        if (_unreadable)
        {
            _current = null;
        }
    }
}
