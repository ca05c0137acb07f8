/*
 * Keeps the remote execution choice in one JSON settings file behind a single lock, caching the
 * parsed value in memory. Reads refresh from disk through EnsureCurrent only when the stamp cache
 * says the file changed. TrySetChoice compares the value, writes the file, then updates value and
 * stamp. Unlike the cloud storage store, clearing never deletes the file: null is written as a
 * record holding a null choice, so the file exists after any successful write.
 */
namespace Calletec.Infrastructure.RunPod;

using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Serialization;
using Calletec.Infrastructure.Journal;

/// <summary>
/// The durable <see cref="IRemoteExecutionChoiceStore"/>: a single small file under the settings folder
/// (<c>&lt;root&gt;/settings/remote-execution.json</c>). Recording null writes a record holding no choice.
/// A damaged record fails soft to <see cref="Choice"/> = null.
/// </summary>
public sealed class JsonRemoteExecutionChoiceStore : IRemoteExecutionChoiceStore
{
    private const string FileName = "remote-execution.json";

    /// <summary>Use the settings folder under <paramref name="paths"/>. One store per process.</summary>
    /// <param name="paths">The application data paths to read and write under.</param>
    public JsonRemoteExecutionChoiceStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    private readonly IAppDataPaths _paths;
    /// <summary>
    /// Last known choice, valid only together with the file state _readFrom records.
    /// </summary>
    private RemoteExecutionChoice? _current;
    private FileStampCache _readFrom;
    /// <summary>
    /// Guards _current and _readFrom; every public read and write holds it for its whole body.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>The recorded choice, or null when none was recorded.</summary>
    public RemoteExecutionChoice? Choice
    {
        get
        {
            using (_gate.EnterScope())
            {
                // Refreshing inside the lock keeps a concurrent TrySetChoice from changing
                // _current between the refresh and the return.
                EnsureCurrent();
                return _current;
            }
        }
        // The setter drops the result, so only TrySetChoice reports a failed write.
        set => _ = TrySetChoice(value);
    }

    /// <summary>Records (or clears) the choice durably.</summary>
    /// <param name="value">The site to record, or null to clear the record back to "not chosen".</param>
    public bool TrySetChoice(RemoteExecutionChoice? value)
    {
        using var scope = _gate.EnterScope();

        // Refreshing first means the equality check compares against what the file holds now.
        EnsureCurrent();
        // An equal value over a known file state returns true with no write, so repeated identical
        // choices touch the disk once.
        if (_readFrom.Holds && _current == value)
        {
            return true;
        }

        var path = FilePath();
        // Null and non-null take the same path; for null the record's Choice is null, which Parse
        // later reads back as null.
        var durable = JsonSerializer.Serialize(new Persisted(value), InfrastructureJsonContext.Default.Persisted);
        // Only TryReplace is used here, so this store never deletes its file; on failure nothing
        // in memory changes.
        if (!AtomicTextFile.TryReplace(path, durable))
        {
            return false; // in-memory and known-file are untouched; a later caller retries
        }

        // Value and stamp are updated together and only after the replace succeeded, so the next
        // EnsureCurrent sees the file as unchanged and skips rereading it.
        _current = value;
        _readFrom.Wrote(path, durable);
        return true;
    }

    /// <summary>The path of the file the store reads and writes.</summary>
    /// <returns>The single file the store reads and writes.</returns>
    public string FilePath()
    {
        // Public and rebuilt from _paths.Root on each call, so it always names the file the store
        // itself uses, for example /data/settings/remote-execution.json under a root of /data.
        return Path.Combine(_paths.Root, "settings", FileName);
    }

    private void EnsureCurrent()
    {
        var path = FilePath();
        // A matching stamp returns the cached value without reading the disk.
        if (_readFrom.StillDescribes(path))
        {
            return;
        }

        var read = AtomicTextFile.TryRead(path);
        // When Took declines the read, the previous _current stays in place.
        if (_readFrom.Took(read))
        {
            // Any outcome other than Read loads as null.
            _current = read.Outcome == RecordReadOutcome.Read ? Parse(read.Text) : null;
        }
    }

    private static RemoteExecutionChoice? Parse(string text)
    {
        try
        {
            // A record with a null choice and a JSON literal null both come back as null, so a
            // cleared record and an absent one read the same.
            return JsonSerializer.Deserialize<Persisted>(text, InfrastructureJsonContext.Default.Persisted)?.Choice;
        }
        catch (JsonException)
        {
            return null; // a damaged record fails soft — never a permanent refusal
        }
    }

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Positional record holding the nullable choice, serialized and read through the generated
    /// context.
    /// </summary>
    internal sealed record Persisted(RemoteExecutionChoice? Choice);
}
