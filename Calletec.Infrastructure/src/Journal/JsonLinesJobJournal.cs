/*
 * Stores the journal as one JSON object per line in the file at the app data journal path, writing
 * and reading it through CrossProcessJsonLines. Each append takes the local lock, counts a failed
 * write, and may then start a background trim once the file has grown far enough past its last
 * trimmed size. Queries keep no cache: each one replays the file under the lock and passes the
 * entries to JournalAnswers. The trim bookkeeping lives in volatile fields shared by appending
 * threads and the trim task.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Serialization;
using Calletec.Infrastructure.Storage;

namespace Calletec.Infrastructure.Journal;

public sealed class JsonLinesJobJournal : IJobJournal
{
    private readonly string _path;
    private readonly JobJournalTrimPolicy _trimPolicy;
    private readonly object _gate = new();
    /// <summary>
    /// Counts appends that CrossProcessJsonLines did not write; it is read through
    /// DroppedRecordCount.
    /// </summary>
    private int _droppedRecords;

    /// <summary>
    /// _trimmedLength is the file size after the last trim, or after a trim that found nothing to
    /// drop. _noTrimBeforeTick is a TickCount64 value before which no automatic trim starts, and
    /// _trimRunning is a 0/1 flag that allows only one trim at a time.
    /// </summary>
    private long _trimmedLength;
    private long _noTrimBeforeTick;
    private int _trimRunning;
    private Task _lastTrim = Task.CompletedTask;

    public JsonLinesJobJournal(IAppDataPaths paths) : this(paths, JobJournalTrimPolicy.Default)
    {
    }

    internal JsonLinesJobJournal(IAppDataPaths paths, JobJournalTrimPolicy trimPolicy)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(trimPolicy);
        _path = paths.JournalPath;
        _trimPolicy = trimPolicy;
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
    }

    public int DroppedRecordCount
        => Volatile.Read(ref _droppedRecords);

    public bool Append(JobJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Serializing happens before the lock, so the lock covers only the file write.
        var line = InfrastructureJson.SerializeOptions(entry);
        bool appended;
        lock (_gate)
        {
            appended = CrossProcessJsonLines.TryAppendLine(_path, line);
            if (!appended)
                Interlocked.Increment(ref _droppedRecords);
        }

        // The growth check runs outside the lock, and any trim it starts runs on a pool task.
        if (appended)
            TrimWhenGrown();

        return appended;
    }

    public JobJournalTrim Trim()
        => Trim(beforeSwap: null);

    internal JobJournalTrim Trim(Action? beforeSwap)
    {
        // WriteTrimmed sets this through the callback, and it is reported only when the rewrite
        // actually took place.
        var dropped = 0;
        var outcome = CrossProcessJsonLines.TryRewriteKeepingAppends(
            _path,
            (string path, long prefixLength, Stream destination) => JobJournalTrimming.WriteTrimmed(
                path,
                prefixLength,
                destination,
                out dropped),
            _gate,
            beforeSwap);

        // Rewritten and Unchanged reset the growth baseline. Refused stops automatic trims for the
        // life of this instance by moving the tick to long.MaxValue, and any other outcome waits
        // RetryAfter before the next automatic attempt.
        switch (outcome.Outcome)
        {
            case JsonLinesRewriteOutcome.Rewritten:
                Volatile.Write(ref _trimmedLength, outcome.BytesAfter);
                break;
            case JsonLinesRewriteOutcome.Unchanged:
                Volatile.Write(ref _trimmedLength, outcome.BytesBefore);
                break;
            case JsonLinesRewriteOutcome.Refused:
                Volatile.Write(ref _noTrimBeforeTick, long.MaxValue);
                break;
            default:
                Volatile.Write(ref _noTrimBeforeTick, Environment.TickCount64 + (long)_trimPolicy.RetryAfter.TotalMilliseconds);
                break;
        }

        return new JobJournalTrim(
            outcome.Outcome,
            outcome.BytesBefore,
            outcome.BytesAfter,
            outcome.Outcome == JsonLinesRewriteOutcome.Rewritten ? dropped : 0,
            outcome.AppendsHeldFor);
    }

    internal Task PendingTrim
        => Volatile.Read(ref _lastTrim);

    private void TrimWhenGrown()
    {
        // The cheap checks come first: this returns if a trim is in flight or the retry window is
        // still open.
        if (Volatile.Read(ref _trimRunning) != 0
            || Environment.TickCount64 < Volatile.Read(ref _noTrimBeforeTick))
            return;

        long length;
        try
        {
            length = new FileInfo(_path).Length;
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }

        var trimmedAt = Volatile.Read(ref _trimmedLength);
        // A trim starts only when growth since the last trim reaches the larger of FloorBytes and
        // the trimmed size, so the file roughly doubles between trims. Example: with FloorBytes at
        // 1 MB, trimmedAt at 4 MB and a length of 7 MB, growth is 3 MB, which is under 4 MB, so
        // there is no trim; at 8 MB it trims. CompareExchange then claims the single running slot.
        if (length - trimmedAt < Math.Max(_trimPolicy.FloorBytes, trimmedAt)
            || Interlocked.CompareExchange(ref _trimRunning, 1, 0) != 0)
        {
            return;
        }

        // The task is stored so PendingTrim can return it. Any exception becomes a RetryAfter
        // pause, and the running flag is cleared in every case.
        Volatile.Write(ref _lastTrim, Task.Run(() =>
        {
            try
            {
                Trim();
            }
            catch (Exception)
            {
                Volatile.Write(ref _noTrimBeforeTick, Environment.TickCount64 + (long)_trimPolicy.RetryAfter.TotalMilliseconds);
            }
            finally
            {
                Volatile.Write(ref _trimRunning, 0);
            }
        }));
    }

    public JournalRead<JournalledJob> StateOf(JobId id)
        => JournalRead<JournalledJob>.Read(JournalAnswers.StateOf(id, Replay(id)));

    public JournalRead<IReadOnlyList<JobJournalEntry>> HistoryOf(JobId id)
        => JournalRead<IReadOnlyList<JobJournalEntry>>.Read(Replay(id));

    public JournalRead<IReadOnlyList<RentedSubmissionRecord>> RentedSubmissions()
        => JournalRead<IReadOnlyList<RentedSubmissionRecord>>.Read(JournalAnswers.RentedSubmissions(Replay()));

    public JournalRead<RentedSubmissionRecord> RentedSubmissionOf(JobId id)
        => JournalRead<RentedSubmissionRecord>.Read(JournalAnswers.RentedSubmissionOf(Replay(id)));

    public JournalRead<IReadOnlySet<string>> StoresOwnedByUnfinishedRuns()
        => JournalRead<IReadOnlySet<string>>.Read(JournalAnswers.StoresOwnedByUnfinishedRuns(Replay()));

    /// <summary>
    /// Lines that are not valid JSON, or that deserialize to null, are skipped, so a partly written
    /// or damaged line does not stop the replay.
    /// </summary>
    internal IReadOnlyList<JobJournalEntry> Replay()
    {
        lock (_gate)
        {
            var entries = new List<JobJournalEntry>();
            foreach (var line in CrossProcessJsonLines.EnumerateLines(_path))
            {
                JobJournalEntry? entry;
                try
                {
                    entry = InfrastructureJson.DeserializeOptions<JobJournalEntry>(line);
                }
                catch (JsonException)
                {
                    continue;
                }
                if (entry is not null)
                    entries.Add(entry);
            }

            return entries;
        }
    }

    internal IReadOnlyList<JobJournalEntry> Replay(JobId id)
    {
        // The id text is a cheap prefilter, compared ignoring case, that skips lines before
        // parsing. The JobId check afterwards drops lines that mention the id only in another
        // field, such as a note.
        var needle = id.ToString();
        lock (_gate)
        {
            var entries = new List<JobJournalEntry>();
            foreach (var line in CrossProcessJsonLines.EnumerateLines(_path))
            {
                if (!line.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    continue;
                JobJournalEntry? entry;
                try
                {
                    entry = InfrastructureJson.DeserializeOptions<JobJournalEntry>(line);
                }
                catch (JsonException)
                {
                    continue;
                }
                if (entry is not null && entry.JobId == id)
                    entries.Add(entry);
            }

            return entries.ToArray();
        }
    }
}
