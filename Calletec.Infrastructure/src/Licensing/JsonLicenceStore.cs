/*
 * Keeps the licence certificate as text in one file, serialized with LicenceWireJson and written
 * through AtomicTextFile, with every access to the cache and file taken under one lock. Current
 * re-reads the file only when _readFrom no longer describes it. Save and Clear set the cached text
 * directly and record their own writes in _readFrom, then raise Changed.
 */
using Calletec.Core.Licensing;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// The licence certificate text kept in a file on disk. Reads are cached and re-read only when the
/// file has changed; saving or clearing raises <see cref="Changed"/>.
/// </summary>
public sealed class JsonLicenceStore : ILicenceStore
{
    private readonly string _path;
    private readonly Lock _gate = new();
    /// <summary>
    /// Decoded certificate text, or null when the last read did not find a readable record or the
    /// file was cleared.
    /// </summary>
    private string? _cached;
    private FileStampCache _readFrom;

    public JsonLicenceStore(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _path = path;
    }

    public event EventHandler? Changed;

    public string? Current
    {
        get
        {
            using var _ = _gate.EnterScope();
            EnsureCurrent();
            return _cached;
        }
    }

    public void Save(string certificateText)
    {
        ArgumentNullException.ThrowIfNull(certificateText);
        using (_gate.EnterScope())
        {
            var json = LicenceWireJson.Serialize(certificateText);
            AtomicTextFile.Replace(_path, json);
            _cached = certificateText;
            _readFrom.Wrote(_path, json);
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            // One that was never there isn't a change (no re-check is warranted).
            if (!AtomicTextFile.TryDelete(_path))
            {
                return;
            }
            _cached = null;
            _readFrom.Wrote(_path, null);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureCurrent()
    {
        if (_readFrom.StillDescribes(_path))
        {
            return;
        }

        var record = AtomicTextFile.TryRead(_path);
        // The cache is replaced only when _readFrom accepts this read; otherwise the previous
        // _cached value stays.
        if (_readFrom.Took(record))
        {
            _cached = record.Outcome is RecordReadOutcome.Read
                ? LicenceWireJson.TryDeserialize(record.Text)
                : null;
        }
    }
}
