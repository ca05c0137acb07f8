/*
 * Queues plain progress for jobs running in this process in a bounded channel and returns at once,
 * while a background thread drains the channel in batches into the inner journal. Every other
 * entry, and any progress the queue refuses, is written synchronously after the queue has been
 * drained, so it lands behind earlier progress. The writer thread, Append, Flush and Dispose all
 * write to the inner journal under one lock. State and history reads flush first, and Dispose
 * stops queueing and waits a bounded time for the writer before it flushes and disposes the inner
 * journal.
 */
using System.Threading.Channels;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// Moves a run's *repeated progress reports* off the worker's poll, without
/// embedding database work in the process-control loop. A poll returns once the
/// beat is queued; a dedicated writer then appends batches.
/// </summary>
public sealed class WriteBehindJournal : IJobJournal, IDisposable
{
    private static readonly TimeSpan DefaultStopWait = TimeSpan.FromSeconds(5);

    private readonly IJobJournal _inner;
    private readonly IBatchAppendJournal? _batching;
    private readonly Channel<JobJournalEntry> _pending;
    private readonly int _maxPending;
    private readonly int _batchLimit;
    private readonly TimeSpan _stopWait;
    private readonly Thread? _writer;
    private readonly LocalJobTracker _jobs = new();
    private readonly Lock _writeLock = new();
    private int _overflowDropped;
    private int _writeFailures;
    /// <summary>
    /// Set to 1 once by Dispose; after that, Append no longer queues.
    /// </summary>
    private int _stopping;

    public WriteBehindJournal(IJobJournal inner, int maxPending = 32)
        : this(inner, maxPending, true, DefaultStopWait)
    {
    }

    internal WriteBehindJournal(IJobJournal inner, int maxPending, bool startWriter, TimeSpan stopWait)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPending, 1);
        _inner = inner;
        _maxPending = maxPending;
        _stopWait = stopWait;
        // A batch-appending journal takes up to the whole pending queue per
        // write; any other journal is written in batches of at most eight.
        _batchLimit = inner is IBatchAppendJournal ? maxPending : Math.Min(maxPending, 8);
        _batching = inner as IBatchAppendJournal;
        // Dropped progress is replaced by the next heartbeat. Terminal and
        // durable run-control entries do not use this pending queue, so no final
        // store/session boundary sits behind an older progress row.
        _pending = Channel.CreateBounded<JobJournalEntry>(
            new BoundedChannelOptions(maxPending)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = false,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            },
            _ => Interlocked.Increment(ref _overflowDropped));
        if (startWriter)
        {
            // When startWriter is false, no thread drains the queue, and queued progress is
            // written only by Append's synchronous path, Flush, the flushing reads or Dispose.
            _writer = new Thread(WriteWhilePending)
            {
                IsBackground = true,
                Name = "calletec-journal-write-behind",
            };
            _writer.Start();
        }
    }

    public int OverflowDroppedCount => Volatile.Read(ref _overflowDropped);

    public int WriteFailureCount => Volatile.Read(ref _writeFailures);

    public int PendingCount => _pending.Reader.Count;

    internal IJobJournal Inner => _inner;

    public bool Append(JobJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _jobs.Observe(entry);
        // With DropOldest, TryWrite succeeds even on a full channel, so it fails only after
        // Dispose has completed the writer.
        if (JournalShapes.IsPlainProgress(entry)
            && _jobs.IsRunningHere(entry.JobId)
            && Volatile.Read(ref _stopping) == 0
            && _pending.Writer.TryWrite(entry))
        {
            return true;
        }

        lock (_writeLock)
        {
            // Draining first keeps the order in the inner journal, with queued progress ahead of
            // this entry.
            DrainPending();
            return _inner.Append(entry);
        }
    }

    public void Flush()
    {
        lock (_writeLock) DrainPending();
    }

    public JournalRead<JournalledJob?> StateOf(JobId id)
    {
        // Flushing first makes queued progress visible to this read.
        Flush();
        return _inner.StateOf(id);
    }

    public JournalRead<IReadOnlyList<JobJournalEntry>> HistoryOf(JobId id)
    {
        Flush();
        return _inner.HistoryOf(id);
    }

    /// <summary>
    /// The rented-submission and store reads do not flush.
    /// </summary>
    public JournalRead<IReadOnlyList<RentedSubmissionRecord>> RentedSubmissions() => _inner.RentedSubmissions();

    public JournalRead<RentedSubmissionRecord?> RentedSubmissionOf(JobId id) => _inner.RentedSubmissionOf(id);

    public JournalRead<IReadOnlySet<string>> StoresOwnedByUnfinishedRuns() => _inner.StoresOwnedByUnfinishedRuns();

    public bool LibraryAvailable => _inner.LibraryAvailable;

    public void Dispose()
    {
        // Without the join, the writer could still be inside the inner journal
        // when it is disposed. Completing the pending channel gives the writer a
        // clean boundary: accepted progress is already in this process.
        if (Interlocked.Exchange(ref _stopping, 1) != 0) return;
        _pending.Writer.TryComplete();
        if (_writer is not null && !_writer.Join(_stopWait))
        {
            // Never block on an unhealthy store: what is still pending is
            // counted as dropped and the inner journal is left open.
            while (_pending.Reader.TryRead(out _))
                Interlocked.Increment(ref _overflowDropped);
            return;
        }
        // Reached when the writer has exited or never started; anything still queued is written
        // before the inner journal is disposed.
        Flush();
        (_inner as IDisposable)?.Dispose();
    }

    private void WriteWhilePending()
    {
        var reader = _pending.Reader;
        // Blocks the thread on WaitToReadAsync, which returns false once the channel is completed
        // and empty, and that ends the thread.
        while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
            lock (_writeLock) DrainPending();
    }

    private void DrainPending()
    {
        // The count is taken once, so a drain writes at most what was queued when it began and
        // cannot keep going on entries that arrive meanwhile.
        var count = _pending.Reader.Count;
        while (count > 0)
        {
            var wrote = WriteBatch(Math.Min(count, _batchLimit));
            // Zero means nothing could be read, so the drain stops.
            if (wrote == 0) return;
            count -= wrote;
        }
    }

    private int WriteBatch(int limit)
    {
        List<JobJournalEntry>? batch = null;
        while ((batch?.Count ?? 0) < limit && _pending.Reader.TryRead(out var entry))
        {
            (batch ??= []).Add(entry);
        }
        if (batch is null) return 0;
        try
        {
            // Writes are serialized by the write lock. The per-entry path is for
            // journals that cannot append a batch.
            if (_batching is not null)
                _batching.AppendBatch(batch);
            else
            {
                for (var i = 0; i < batch.Count; i++)
                    _inner.Append(batch[i]);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed batch is counted per entry and not retried, and its size is still returned
            // so the drain moves on.
            Interlocked.Add(ref _writeFailures, batch.Count);
        }
        return batch.Count;
    }
}
