/*
 * Reads a sitting's append-only plan back: every readable line is a SittingPlanRecord, the first
 * header wins, and the later lines add briefs, outcomes, heartbeats and the finish. A torn last
 * line (a write cut off mid-way) is skipped rather than failing the whole plan. SittingPaths turns
 * a recorded path into the one to read.
 */
namespace Calletec.Core.Rendering.Sittings;

/// <summary>A sitting's plan as its lines rebuild it.</summary>
public sealed record SittingPlanReplayResult(
    SittingPlanRecord? Header,
    IReadOnlyList<SittingPlanRecord> Briefs,
    IReadOnlyList<SittingPlanRecord> Outcomes,
    SittingPlanRecord? Finished,
    DateTimeOffset? LastHeartbeatUtc,
    int UnreadableLines);

/// <summary>Rebuilds a sitting from its plan lines.</summary>
public static class SittingPlanReplay
{
    public static SittingPlanReplayResult Reconstruct(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        SittingPlanRecord? header = null, finished = null;
        DateTimeOffset? heartbeat = null;
        var briefs = new List<SittingPlanRecord>();
        var outcomes = new List<SittingPlanRecord>();
        var unreadable = 0;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            SittingPlanRecord? record;
            try
            {
                record = JsonSerializer.Deserialize<SittingPlanRecord>(line, CalletecJson.Options);
            }
            catch (JsonException)
            {
                unreadable++;
                continue;
            }

            switch (record?.Kind)
            {
                case SittingRecordKind.Header: header ??= record; break;
                case SittingRecordKind.Brief: briefs.Add(record); break;
                case SittingRecordKind.Outcome or SittingRecordKind.Retry: outcomes.Add(record); break;
                case SittingRecordKind.Heartbeat: heartbeat = record.HeartbeatUtc ?? heartbeat; break;
                case SittingRecordKind.Finished: finished = record; break;
                default: unreadable++; break;
            }
        }

        return new SittingPlanReplayResult(header, briefs, outcomes, finished, heartbeat, unreadable);
    }
}

/// <summary>Paths a sitting records.</summary>
public static class SittingPaths
{
    /// <summary>A recorded path made whole, or null when nothing usable is recorded.</summary>
    public static string? AsRead(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            return System.IO.Path.GetFullPath(path.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            return null;
        }
    }
}
