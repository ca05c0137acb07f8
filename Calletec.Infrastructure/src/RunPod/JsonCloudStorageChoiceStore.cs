/*
 * Keeps the cloud storage choice in one JSON settings file, caching the parsed value in memory.
 * Reads go Choice, then EnsureLoaded, which reads and parses the file only when the stamp cache no
 * longer matches it. Writes go TrySetChoice, then EnsureLoaded, a comparison, a
 * serialize-and-replace or a delete, and finally an update of value and stamp. _current and
 * _readFrom are the shared state; they change only while _gate is held.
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
/// The durable <see cref="ICloudStorageChoiceStore"/>: a single small file under the settings folder
/// (<c>&lt;root&gt;/settings/cloud-storage.json</c>). Each read and write enters one lock; the file is
/// re-read only when it has changed since it was last read or written, and a failed parse is never a
/// permanent choice refusal. <c>TrySetChoice</c> holds the lock across the comparison and the write,
/// so a concurrent setter cannot skip its write. Recording null deletes the file. A damaged record
/// fails soft to <see cref="Choice"/> = null, the honest "not chosen".
/// </summary>
public sealed class JsonCloudStorageChoiceStore : ICloudStorageChoiceStore
{
    private const string FileName = "cloud-storage.json";

    /// <summary>Use the settings folder under <paramref name="paths"/>. One store per process.</summary>
    /// <param name="paths">The application data paths to read and write under.</param>
    public JsonCloudStorageChoiceStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    private readonly IAppDataPaths _paths;
    /// <summary>
    /// Last known choice, meaningful only together with _readFrom, which records the file state it
    /// came from.
    /// </summary>
    private CloudStorageChoice? _current;
    /// <summary>
    /// Its StillDescribes, Took, Holds and Wrote calls decide when the file has to be read again
    /// and whether _current reflects it.
    /// </summary>
    private FileStampCache _readFrom;
    private readonly Lock _gate = new();

    /// <summary>The recorded choice, or null when none was recorded.</summary>
    public CloudStorageChoice? Choice
    {
        // The getter takes the lock as well, because EnsureLoaded may replace _current and
        // _readFrom.
        get { using (_gate.EnterScope()) { EnsureLoaded(); return _current; } }
        // The setter discards TrySetChoice's result, so a failed write through Choice goes
        // unreported; only TrySetChoice returns false.
        set => _ = TrySetChoice(value);
    }

    /// <summary>Records (or clears) the choice durably.</summary>
    /// <param name="value">The site to record, or null to clear the record back to "not chosen".</param>
    public bool TrySetChoice(CloudStorageChoice? value)
    {
        using var scope = _gate.EnterScope();

        // Loading first makes the comparison below see the file's present contents, not a value
        // cached before another process changed it.
        EnsureLoaded();
        // The write is skipped only when the cache holds a known file state and the value equals
        // the current one, so recording the same choice twice writes once.
        if (_readFrom.Holds && _current == value)
        {
            return true;
        }

        var path = FilePath();
        // A non-null choice is wrapped under the "choice" property through the generated JSON
        // context; null yields no text at all.
        var durable = value is { } choice
            ? JsonSerializer.Serialize(new PersistedStorageChoice { Choice = choice }, InfrastructureJsonContext.Default.PersistedStorageChoice)
            : null;
        // No text means delete, so clearing leaves no file and the next load reads the choice back
        // as null.
        var written = durable is null
            ? AtomicTextFile.TryDelete(path)
            : AtomicTextFile.TryReplace(path, durable);

        if (!written)
        {
            return false; // in-memory and known-file are untouched; a later caller retries
        }

        // Memory and stamp move only after the file operation succeeded, so they never describe a
        // write that did not land; after a delete, Wrote receives null text.
        _current = value;
        _readFrom.Wrote(path, durable);
        return true;
    }

    private void EnsureLoaded()
    {
        var path = FilePath();
        // A matching stamp means the cached value is reused and the disk is not touched.
        if (_readFrom.StillDescribes(path))
        {
            return;
        }

        var read = AtomicTextFile.TryRead(path);
        // When Took declines the read, the previous _current is kept.
        if (_readFrom.Took(read))
        {
            // Any outcome other than Read loads as null, the same as not chosen.
            _current = read.Outcome == RecordReadOutcome.Read ? Parse(read.Text) : null;
        }
    }

    private static CloudStorageChoice? Parse(string text)
    {
        try
        {
            // A JSON literal null deserializes to null, and the ?. then answers null instead of
            // throwing.
            return JsonSerializer.Deserialize<PersistedStorageChoice>(text, InfrastructureJsonContext.Default.PersistedStorageChoice)?.Choice;
        }
        catch (JsonException)
        {
            return null; // a damaged record fails soft — never a permanent refusal
        }
    }

    private string FilePath()
    {
        // Rebuilt on every call from _paths.Root, so a root of /data gives
        // /data/settings/cloud-storage.json.
        return Path.Combine(_paths.Root, "settings", FileName);
    }

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    internal sealed record PersistedStorageChoice
    {
        [JsonPropertyName("choice")]
        public CloudStorageChoice Choice { get; init; }
    }
}
