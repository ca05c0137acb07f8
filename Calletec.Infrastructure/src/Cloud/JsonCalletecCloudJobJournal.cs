/*
 * Keeps the record of cloud jobs, pending starts and each job's sending process as one JSON file,
 * mirrored in memory and guarded by a single lock. Every public call takes the lock and calls
 * EnsureLoaded to pick up the file first. Mutations go through Change, which edits the in-memory
 * lists and then rewrites the whole file with TryWrite. When a read or a write fails, changes are
 * queued until a write saves them and replayed on top of the next successful read, so local edits
 * merge with what another process wrote rather than overwrite it. Changed fires only for job
 * entries, after the lock is released.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud
{
    public sealed class JsonCalletecCloudJobJournal : ICalletecCloudJobJournal, ICalletecCloudStartKeys, ICalletecCloudInputSenders
    {
        /// <summary>
        /// Age past which a pending start is dropped. It is checked only when another start is
        /// recorded: at the next RecordPendingStart, a start sent 25 hours earlier goes and one
        /// sent 23 hours earlier stays.
        /// </summary>
        public static readonly TimeSpan PendingStartsKeptFor = TimeSpan.FromDays(1);

        public const string FileName = "calletec-cloud-jobs.json";

        private readonly IAppDataPaths _paths;
        private readonly TimeProvider _clock;
        /// <summary>
        /// Guards every field below; all file reads and writes happen inside it.
        /// </summary>
        private readonly Lock _gate = new();

        // What this process currently believes the record is (a saved write, or
        // what's on disk at the last read). `_entries` and `_starts` ARE this
        // file; `EnsureLoaded` reads it before the first answer and again only
        // when it's been written since.
        private FileStampCache _readFrom;
        private List<CalletecCloudJournalEntry> _entries = new();
        private List<CalletecCloudPendingStart> _starts = new();

        // Which input window's process sent each job's seed. Stored in the record
        // file alongside the job it belongs to.
        private Dictionary<string, CalletecCloudInputSender> _senders = new(StringComparer.Ordinal);

        // Whether the last read of the record succeeded. Every change is kept
        // in `_unwritten` until a write saves it, and replayed into the next
        // record read.
        private bool _writable;
        private readonly List<Action> _unwritten = [];

        public JsonCalletecCloudJobJournal(IAppDataPaths paths, TimeProvider? clock = null)
        {
            ArgumentNullException.ThrowIfNull(paths);
            _paths = paths;
            // Without a clock the system time is used; passing one lets the ages in InFlight and
            // the start sweep be driven from a chosen time.
            _clock = clock ?? TimeProvider.System;
        }

        // Raised AFTER the lock is released, so a subscriber can read
        // `InFlight` without deadlocking.
        public event EventHandler? Changed;

        public IReadOnlyList<CalletecCloudJournalEntry> InFlight
        {
            get
            {
                // The time is taken before waiting on the lock, so a slow wait can only make an
                // entry look younger. For example, if BelievedFor gives an hour for a kind, an
                // entry of that kind started 59 minutes ago is listed and one started 61 minutes
                // ago is not, yet both stay in the file until cleared.
                var now = _clock.GetUtcNow();
                using (_gate.EnterScope())
                {
                    EnsureLoaded();
                    // An entry stops counting as in flight once it is older than
                    // its kind is believed for.
                    return [.. _entries.Where(e => now - e.StartedAt < CalletecCloudJobJournalKinds.BelievedFor(e.Kind))];
                }
            }
        }

        public void Record(CalletecCloudJournalEntry entry)
        {
            // Validation runs before the lock, so bad input throws without touching the file.
            // Changed is raised whether or not the save succeeded, since memory holds the entry
            // either way.
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentException.ThrowIfNullOrWhiteSpace(entry.JobId);
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                // RemoveAll before Add makes this change safe to replay from _unwritten more than
                // once.
                Change(() =>
                {
                    // One entry per job: a newer entry for the same job replaces
                    // the old one.
                    _entries.RemoveAll(e => string.Equals(e.JobId, entry.JobId, StringComparison.Ordinal));
                    _entries.Add(entry);
                });
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Clear(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId)) { return; }
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                // Blank ids and unknown jobs return before Change, so they neither write the file
                // nor raise Changed.
                if (!_entries.Exists(e => string.Equals(e.JobId, jobId, StringComparison.Ordinal))) { return; }
                Change(() =>
                {
                    _entries.RemoveAll(e => string.Equals(e.JobId, jobId, StringComparison.Ordinal));
                    // The job is over, so its sender goes with it.
                    _senders.Remove(jobId);
                });
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises no Changed event. A sender is saved only inside the entry of its own job (see
        /// TryWrite), so one marked before that job is recorded is held only in memory until then.
        /// </summary>
        public void MarkSending(string jobId, CalletecCloudInputSender sender)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
            ArgumentNullException.ThrowIfNull(sender);
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                Change(() => _senders[jobId] = sender);
            }
        }

        public void ClearSending(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId)) { return; }
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                if (!_senders.ContainsKey(jobId)) { return; }
                Change(() => _senders.Remove(jobId));
            }
        }

        public CalletecCloudInputSender? SenderOf(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId)) { return null; }
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                return _senders.GetValueOrDefault(jobId);
            }
        }

        public CalletecCloudPendingStart? PendingStart(string start)
        {
            if (string.IsNullOrWhiteSpace(start)) { return null; }
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                // A file written elsewhere may hold the same start twice, and then the later one
                // wins; this process's own writes keep one per start.
                return _starts.LastOrDefault(p => string.Equals(p.Start, start, StringComparison.Ordinal));
            }
        }

        public void RecordPendingStart(CalletecCloudPendingStart pending)
        {
            ArgumentNullException.ThrowIfNull(pending);
            ArgumentException.ThrowIfNullOrWhiteSpace(pending.Start);
            ArgumentException.ThrowIfNullOrWhiteSpace(pending.Key);
            // Fixed before the closure, so a replay from _unwritten sweeps against the original
            // time, not the replay time.
            var now = _clock.GetUtcNow();
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                Change(() =>
                {
                    // Starts older than `PendingStartsKeptFor` are swept, so a
                    // start that never answers cannot grow this file.
                    _starts.RemoveAll(p =>
                        string.Equals(p.Start, pending.Start, StringComparison.Ordinal) ||
                        now - p.SentAt > PendingStartsKeptFor);
                    _starts.Add(pending);
                });
            }
        }

        public void ClearPendingStart(string start)
        {
            if (string.IsNullOrWhiteSpace(start)) { return; }
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                // Unknown starts return before Change, so nothing is written.
                if (!_starts.Exists(p => string.Equals(p.Start, start, StringComparison.Ordinal))) { return; }
                Change(() => _starts.RemoveAll(p => string.Equals(p.Start, start, StringComparison.Ordinal)));
            }
        }

        // Every mutation runs under the gate, through here. It applies the change
        // and saves the record; until a save succeeds the change is kept in
        // `_unwritten`, and `EnsureLoaded` replays the kept ones into whatever
        // the next read brings back.
        private void Change(Action change)
        {
            // Applied first even when it cannot be saved, so reads in this process see it at once.
            // Each change must act on the fields rather than on lists captured earlier, because
            // EnsureLoaded swaps in new lists and then replays the same delegate on them.
            change();
            _unwritten.Add(change);
            if (!_writable)
            {
                return;
            }
            TryWrite();
        }

        // The whole record, read fresh whenever the file has been written since
        // this process last saw it. A failed read keeps what this process already
        // holds and marks the record as not writable.
        private void EnsureLoaded()
        {
            var path = FilePath();
            // Returning here leaves _writable and any queued changes as they were.
            if (_readFrom.StillDescribes(path)) { return; }

            var read = AtomicTextFile.TryRead(path);
            if (read.Outcome == RecordReadOutcome.Failed)
            {
                // Memory keeps its current contents, and later changes are queued by Change rather
                // than written.
                _writable = false;
                return;
            }

            _writable = true;
            // When Took reports nothing new, the current lists stay and queued changes are not
            // replayed again, but they are still written below.
            if (_readFrom.Took(read))
            {
                // Reset before parsing, so any outcome other than readable text, or text that
                // fails to parse, yields an empty record.
                _entries = new();
                _starts = new();
                _senders = new(StringComparer.Ordinal);
                if (read.Outcome == RecordReadOutcome.Read && read.Text is { } text)
                {
                    try
                    {
                        var record = JsonSerializer.Deserialize(text, CalletecCloudJsonContext.Default.CloudJobJournalRecord);
                        var jobs = record?.Jobs ?? new List<Job>();
                        // Jobs missing an id or kind are dropped, as are starts missing a start or
                        // key.
                        _entries = jobs
                            .Where(j => !string.IsNullOrWhiteSpace(j.JobId) && !string.IsNullOrWhiteSpace(j.Kind))
                            .Select(j => new CalletecCloudJournalEntry(
                                j.JobId!,
                                j.Kind!,
                                j.StartedAt,
                                j.Destination,
                                FilingRecord.Read(j.Filing),
                                j.LikenessId))
                            .ToList();
                        _starts = (record?.Starts ?? new List<PendingStartRecord>())
                            .Where(p => !string.IsNullOrWhiteSpace(p.Start) && !string.IsNullOrWhiteSpace(p.Key))
                            .Select(p => new CalletecCloudPendingStart(p.Start!, p.Key!, p.SentAt))
                            .ToList();
                        // Senders are rebuilt from the raw job list, so a job dropped for a blank
                        // kind still keeps its sender in memory.
                        foreach (var job in jobs)
                        {
                            if (!string.IsNullOrWhiteSpace(job.JobId) &&
                                job.SenderProcessId is int processId &&
                                job.SenderProcessStartedAt is DateTimeOffset processStartedAt)
                            {
                                _senders[job.JobId] = new CalletecCloudInputSender(processId, processStartedAt);
                            }
                        }
                    }
                    catch (Exception ex) when (IsExpected(ex))
                    {
                        // An unparsable file counts as empty, and the next save replaces it with
                        // the current state.
                        _entries = new();
                        _starts = new();
                        _senders = new(StringComparer.Ordinal);
                    }
                }

                // Queued changes are replayed in order on top of what was read, so edits made
                // while the file was unreadable merge with other writers' content.
                foreach (var change in _unwritten)
                {
                    change();
                }
            }

            if (_unwritten.Count > 0)
            {
                // A successful replace clears the queue; if it fails, the queue is kept and
                // replayed again at the next reread, which the repeatable changes allow.
                TryWrite();
            }
        }

        private void TryWrite()
        {
            try
            {
                var path = FilePath();
                // The whole record is rewritten each time. Starts are written as null when empty,
                // which the reader treats as an empty list.
                var json = JsonSerializer.Serialize(
                    new FileRecord
                    {
                        Jobs = _entries
                            .Select(e => new Job
                            {
                                JobId = e.JobId,
                                Kind = e.Kind,
                                StartedAt = e.StartedAt,
                                Destination = e.Destination,
                                Filing = FilingRecord.Of(e.Filing),
                                LikenessId = e.LikenessId,
                                SenderProcessId = _senders.GetValueOrDefault(e.JobId)?.ProcessId,
                                SenderProcessStartedAt = _senders.GetValueOrDefault(e.JobId)?.ProcessStartedAt,
                            })
                            .ToList(),
                        Starts = _starts.Count == 0
                            ? null
                            : _starts.Select(p => new PendingStartRecord { Start = p.Start, Key = p.Key, SentAt = p.SentAt }).ToList(),
                    },
                    CalletecCloudJsonContext.Default.CloudJobJournalRecord);
                if (AtomicTextFile.TryReplace(path, json))
                {
                    // Recording the written text lets EnsureLoaded treat this write as already
                    // seen instead of rereading it.
                    _readFrom.Wrote(path, json);
                    _unwritten.Clear();
                }
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                // The record stays in memory; the next change or read tries again.
            }
        }

        /// <summary>
        /// Any other exception type propagates to the caller; the using scope still releases the
        /// lock.
        /// </summary>
        private static bool IsExpected(Exception ex)
            => ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or InvalidOperationException;

        private string FilePath() => Path.Combine(_paths.Root, "settings", FileName);

        /// <summary>
        /// JSON shapes of the file. Their string fields are nullable, so a partly filled file still
        /// deserializes and is filtered in EnsureLoaded.
        /// </summary>
        internal sealed class FileRecord
        {
            public List<Job>? Jobs { get; init; }
            public List<PendingStartRecord>? Starts { get; init; }
        }

        internal sealed class PendingStartRecord
        {
            public string? Start { get; init; }
            public string? Key { get; init; }
            public DateTimeOffset SentAt { get; init; }
        }

        internal sealed class Job
        {
            public string? JobId { get; init; }
            public string? Kind { get; init; }
            public DateTimeOffset StartedAt { get; init; }
            public string? Destination { get; init; }
            // The process that sent the job, as `MarkSending` recorded it.
            public int? SenderProcessId { get; init; }
            public DateTimeOffset? SenderProcessStartedAt { get; init; }
            public FilingRecord? Filing { get; init; }
            public string? LikenessId { get; init; }
        }

        internal sealed class FilingRecord
        {
            public string? Prompt { get; init; }
            public string? LikenessId { get; init; }
            public string? LikenessName { get; init; }
            public string? Checkpoint { get; init; }
            public string? RunMadeOn { get; init; }
            public string? Subject { get; init; }
            public string? Scene { get; init; }
            public string? Shape { get; init; }
            public string? Size { get; init; }

            public static FilingRecord? Of(CalletecCloudRenderFiling? filing)
            {
                if (filing is null) { return null; }
                return new FilingRecord
                {
                    Prompt = filing.Prompt,
                    LikenessId = filing.LikenessId,
                    LikenessName = filing.LikenessName,
                    Checkpoint = filing.Checkpoint,
                    RunMadeOn = filing.RunMadeOn,
                    Subject = filing.Subject,
                    Scene = filing.Scene,
                    Shape = filing.Shape,
                    Size = filing.Size,
                };
            }

            /// <summary>
            /// A filing with no prompt reads back as null, so its job entry survives without a
            /// filing.
            /// </summary>
            public static CalletecCloudRenderFiling? Read(FilingRecord? @record)
            {
                if (@record?.Prompt is not { } prompt) { return null; }
                return new CalletecCloudRenderFiling(
                    prompt,
                    @record.LikenessId,
                    @record.LikenessName,
                    @record.Checkpoint,
                    @record.RunMadeOn,
                    @record.Subject,
                    @record.Scene,
                    @record.Shape,
                    @record.Size);
            }
        }
    }
}
