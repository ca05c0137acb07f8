/*
 * Keeps one optional tier id in a JSON file under the profile's settings folder and serves it to
 * callers through a lock. Every read and every setter first calls EnsureLoaded. EnsureLoaded
 * re-reads the file only when the stamp cache no longer describes it, then holds the parsed id in
 * memory. The setters change the held id, replace the file through AtomicTextFile and record the
 * written text in the stamp cache, then raise Changed after leaving the lock. A null id means
 * Local, and a missing, unreadable or malformed file reads back as null.
 */
using System.Text.Json;

using Calletec.Core.Cloud;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Remembers which Secure Cloud tier you picked, across runs. It lives in your
/// <c>settings/</c> folder. The Settings page reads and changes it through
/// <see cref="ICalletecCloudTierSelectionStore"/>.
/// </summary>
/// <remarks>
/// <para>
/// Holds the remembered <em>choice</em>, not the catalog.
/// </para>
/// <para>
/// <b>Read and write file locking.</b> Guarded by a lock taken for reading as well
/// as writing, and the file is read only when it has been changed underneath us
/// (see <see cref="FileStampCache"/>).
/// </para>
/// <para>
/// A lost or unreadable file means <b>Local</b>: no tier is named.
/// </para>
/// </remarks>
public sealed class JsonCalletecCloudTierSelectionStore : ICalletecCloudTierSelectionStore
{
    private const string FileName = "calletec-cloud-tier.json";

    private readonly IAppDataPaths _paths;
    private readonly Lock _gate = new();
    /// <summary>
    /// Stamp of the file as last read or written by this store; EnsureLoaded checks it to decide
    /// whether the held id still matches disk.
    /// </summary>
    private FileStampCache _readFrom;
    /// <summary>
    /// Null means Local; it is filled lazily by EnsureLoaded and only touched while _gate is held.
    /// </summary>
    private string? _selectedTierId;

    /// <summary>Creates the store over the profile's <paramref name="paths"/>.</summary>
    public JsonCalletecCloudTierSelectionStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    /// <inheritdoc />
    public string? SelectedTierId
    {
        get
        {
            lock (_gate)
            {
                EnsureLoaded();
                return _selectedTierId;
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public void SetLocal()
    {
        var changed = false;

        lock (_gate)
        {
            EnsureLoaded();

            // "Local" is already the choice the moment no tier is named, so it asks
            // nothing of the file and announces nothing.
            if (_selectedTierId is null) return;

            _selectedTierId = null;
            TryWrite();
            changed = true;
        }

        // Changed is raised after the lock is released, so subscriber code never runs while _gate
        // is held; it fires even when TryWrite returned false and the file was not saved.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void SetTier(string tierId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tierId);

        var changed = false;

        lock (_gate)
        {
            EnsureLoaded();

            // The comparison ignores case, so SetTier("Pro") while "pro" is held changes nothing,
            // writes nothing and keeps the stored casing.
            if (string.Equals(_selectedTierId, tierId, StringComparison.OrdinalIgnoreCase))
                return;

            _selectedTierId = tierId;
            TryWrite();
            changed = true;
        }

        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureLoaded()
    {
        var path = FilePath();
        if (_readFrom.StillDescribes(path)) return;

        var read = AtomicTextFile.TryRead(path);
        // When Took reports it did not take this read, the held id stays as it was.
        if (!_readFrom.Took(read)) return;

        // The id is cleared before parsing, so any outcome other than a successful read, or text
        // that fails to parse, leaves the choice at Local.
        _selectedTierId = null;

        if (read.Outcome != RecordReadOutcome.Read || read.Text is not { } json)
            return;

        try
        {
            var record = JsonSerializer.Deserialize(json, CalletecCloudJsonContext.Default.TierSelectionRecord);
            // A blank id such as "  " is read as Local, not as a tier.
            _selectedTierId = string.IsNullOrWhiteSpace(record?.SelectedTierId) ? null : record.SelectedTierId;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            _selectedTierId = null;
        }
    }

    private bool TryWrite()
    {
        try
        {
            var path = FilePath();
            var json = JsonSerializer.Serialize(
                new Record { SelectedTierId = _selectedTierId },
                CalletecCloudJsonContext.Default.TierSelectionRecord);

            if (!AtomicTextFile.TryReplace(path, json)) return false;

            // Recording the written text lets the next EnsureLoaded skip re-reading a file this
            // store has just written.
            _readFrom.Wrote(path, json);
            return true;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Only these exception types are swallowed; any other exception propagates out of EnsureLoaded
    /// or TryWrite to the caller of the property or setter.
    /// </summary>
    private static bool IsExpected(Exception ex)
        => ex is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException or InvalidOperationException;

    /// <summary>The remembered choice, on disk.</summary>
    internal sealed class Record
    {
        /// <summary>The tier that was picked, or null while "Local" was.</summary>
        public string? SelectedTierId { get; init; }
    }

    private string FilePath() => Path.Combine(_paths.Root, "settings", FileName);
}
