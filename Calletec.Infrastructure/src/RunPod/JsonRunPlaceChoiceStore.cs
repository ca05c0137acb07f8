/*
 * Keeps the places a rented run may go in one JSON settings file behind a single lock, caching
 * the parsed value in memory and reading the file again only when the stamp cache says it
 * changed. A damaged record reads as no choice; clearing writes a record holding no choice.
 */
namespace Calletec.Infrastructure.RunPod;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

public sealed class JsonRunPlaceChoiceStore : IRunPlaceChoiceStore
{
    private const string FileName = "run-place.json";

    public JsonRunPlaceChoiceStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    private readonly IAppDataPaths _paths;
    /// <summary>
    /// The last parsed choice, good only while _readFrom still describes the file; it is read and
    /// replaced only under _gate.
    /// </summary>
    private RunPlaceChoice? _current;
    private FileStampCache _readFrom;
    private readonly Lock _gate = new();

    public RunPlaceChoice? Choice
    {
        get
        {
            using (_gate.EnterScope())
            {
                EnsureCurrent();
                return _current;
            }
        }
        // The setter drops the success flag: a failed write leaves both the file and _current as
        // they were.
        set => _ = TrySetChoice(value);
    }

    /// <summary>
    /// Goes through Choice, so it takes the lock and may read the file again.
    /// </summary>
    public bool IsChosen => Choice is not null;

    public bool TrySetChoice(RunPlaceChoice? value)
    {
        using var scope = _gate.EnterScope();

        EnsureCurrent();
        // object.Equals treats two nulls as equal, so clearing when the held record already has no
        // choice returns true without writing.
        if (_readFrom.Holds && Equals(_current, value))
        {
            return true;
        }

        var path = FilePath();
        // A null value writes Anywhere and Regions as null, which Parse reads back as no choice.
        var durable = JsonSerializer.Serialize(
            new PersistedRunPlaceChoice(value?.Anywhere, value?.Regions.ToArray()), InfrastructureJsonContext.Default.PersistedRunPlaceChoice);
        if (!AtomicTextFile.TryReplace(path, durable))
        {
            return false;
        }

        // Memory changes only after the file has been replaced, and the stamp cache is told what
        // was written.
        _current = value;
        _readFrom.Wrote(path, durable);
        return true;
    }

    public string FilePath() => Path.Combine(_paths.Root, "settings", FileName);

    private void EnsureCurrent()
    {
        var path = FilePath();
        if (_readFrom.StillDescribes(path))
        {
            return;
        }

        var read = AtomicTextFile.TryRead(path);
        // When Took does not accept the read, the previous _current is kept; any outcome other
        // than Read gives no choice.
        if (_readFrom.Took(read))
        {
            _current = read.Outcome == RecordReadOutcome.Read ? Parse(read.Text) : null;
        }
    }

    private static RunPlaceChoice? Parse(string text)
    {
        try
        {
            var persisted = JsonSerializer.Deserialize(text, InfrastructureJsonContext.Default.PersistedRunPlaceChoice);
            // A record without Anywhere is no choice; missing Regions become an empty list.
            return persisted?.Anywhere is { } anywhere
                ? new RunPlaceChoice(anywhere, persisted.Regions ?? [])
                : null;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return null;
        }
    }

    internal sealed record PersistedRunPlaceChoice(bool? Anywhere, string[]? Regions);
}
