/*
 * Keeps each likeness's ceremonies in <appdata>/likenesses/ceremonies.json, a list written whole.
 * A ceremony is kept once, with the time it first happened; a later repeat changes nothing. An
 * unreadable file is read as empty and left in place until the next write replaces it.
 */
using System.Text.Json;
using Calletec.Core.Lifecycle;
using Calletec.Infrastructure.Journal;
using DradeDor.Serialization;

namespace DradeDor.Likeness;

public sealed class FileLikenessCeremonyStore : ILikenessCeremonyStore
{
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    public FileLikenessCeremonyStore(IAppDataPaths paths, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.Root, "likenesses", "ceremonies.json");
        _time = time ?? TimeProvider.System;
    }

    public IReadOnlyList<LikenessCeremonyRecord> Of(string likenessId)
    {
        lock (_gate)
        {
            return Read().Where(r => string.Equals(r.LikenessId, likenessId, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    public void Record(string likenessId, LikenessCeremony ceremony)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessId);
        lock (_gate)
        {
            var records = Read();
            if (records.Any(r => r.Ceremony == ceremony
                && string.Equals(r.LikenessId, likenessId, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            records.Add(new LikenessCeremonyRecord(likenessId, ceremony, _time.GetUtcNow()));
            AtomicTextFile.TryReplace(_path, AppJson.SerializeOptions(records, AppJson.Options));
        }
    }

    private List<LikenessCeremonyRecord> Read()
    {
        var read = AtomicTextFile.TryRead(_path);
        if (read.Outcome != RecordReadOutcome.Read)
        {
            return [];
        }
        try
        {
            return AppJson.DeserializeOptions<List<LikenessCeremonyRecord>>(read.Text!, AppJson.Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
