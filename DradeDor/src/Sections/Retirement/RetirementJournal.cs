/*
 * The retirement history kept on disk: one JSON line per finished deletion under
 * <root>/likenesses/retirements.jsonl (RetirementRecord: id, date, what was removed; never the
 * name). RetiredLikenesses reads it into the ids that are history; RecordRetention applies Core's
 * retention rule at launch: a consent record retired more than PicturedConsentRetention.Years ago
 * is removed, while the retirement record itself stays.
 */
using System.Text.Json;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Sections.Retirement;

/// <summary>Where finished deletions are recorded.</summary>
public interface IRetirementJournal
{
    /// <summary>Every record that reads, oldest first.</summary>
    IReadOnlyList<RetirementRecord> ReadAll();

    /// <summary>Adds one record, written after the deletion completed.</summary>
    void Append(RetirementRecord record);
}

public sealed class JsonLinesRetirementJournal : IRetirementJournal
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly Lock _gate = new();

    public JsonLinesRetirementJournal(IAppDataPaths paths)
        : this(Path.Combine((paths ?? throw new ArgumentNullException(nameof(paths))).Root, "likenesses", "retirements.jsonl"))
    {
    }

    public JsonLinesRetirementJournal(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public IReadOnlyList<RetirementRecord> ReadAll()
    {
        lock (_gate)
        {
            if (!File.Exists(_path))
            {
                return [];
            }
            var records = new List<RetirementRecord>();
            foreach (var line in File.ReadLines(_path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    if (JsonSerializer.Deserialize<RetirementRecord>(line, Options) is { Id.Length: > 0 } record)
                    {
                        records.Add(record);
                    }
                }
                catch (JsonException)
                {
                    // A torn or foreign line is skipped; the rest of the history still reads.
                }
            }
            return records;
        }
    }

    public void Append(RetirementRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, JsonSerializer.Serialize(record, Options) + "\n");
        }
    }
}

/// <summary>The likenesses the journal lists as retired, by id, with their latest record.</summary>
public static class RetiredLikenesses
{
    public static IReadOnlyDictionary<string, RetirementRecord> Read(IRetirementJournal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        var byId = new Dictionary<string, RetirementRecord>(StringComparer.Ordinal);
        foreach (var record in journal.ReadAll())
        {
            byId[record.Id] = record;
        }
        return byId;
    }

    /// <summary>
    /// The retired likenesses whose deleted files are all still gone: a record whose files stand on
    /// disk again does not make its likeness history.
    /// </summary>
    public static IReadOnlyDictionary<string, RetirementRecord> Read(IRetirementJournal journal, Func<string, bool> pathExists)
    {
        ArgumentNullException.ThrowIfNull(pathExists);
        return Read(journal)
            .Where(entry => !(entry.Value.DeletedPaths ?? []).Any(pathExists))
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
    }

    /// <summary>Whether a file or folder is on disk.</summary>
    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
}

/// <summary>Applies the retention rules to the records kept about retired likenesses.</summary>
public static partial class RecordRetention
{
    /// <summary>
    /// Removes the consent record of every likeness whose photograph hold has ended
    /// (<see cref="PicturedConsentRetention"/>: retired, by the consent record or the journal, at
    /// least the hold's years ago). The retirement record itself stays.
    /// </summary>
    public static void Keep(IRetirementJournal journal, IPicturedConsentStore? consent, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(clock);
        var now = clock.GetUtcNow();
        var retired = RetiredLikenesses.Read(journal);
        foreach (var record in consent?.List() ?? [])
        {
            DateTimeOffset? retiredAt = record.RetiredAtUtc
                ?? (retired.TryGetValue(record.LikenessId, out var entry) ? entry.RetiredUtc : null);
            if (retiredAt is { } at && PicturedConsentRetention.IsPast(at, now))
            {
                consent!.Remove(record.LikenessId);
            }
        }
    }
}
