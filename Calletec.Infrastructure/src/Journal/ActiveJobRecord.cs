/*
 * Defines two read-side values for the journal: a per-job summary that keeps only the latest
 * progress, and a wrapper that pairs a read value with a flag saying whether it could be read.
 */
using Calletec;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Storage;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// One job as far as the local journal has seen it: the submission, then the most recent
/// movement. Progress entries are not stored here, because there is no bound on how many a job
/// reports; <see cref="LastProgress"/> carries the latest at constant size.
/// </summary>
public sealed record JournalledJob(
    JobId Id,
    string Kind,
    JobState State,
    JobProgress? LastProgress,
    DateTimeOffset? SubmittedUtc,
    DateTimeOffset? LastEventUtc)
{
    /// <summary>
    /// Whether a job has ended comes from the state's IsTerminal, the same test LocalJobTracker
    /// uses to mark a job ended.
    /// </summary>
    public bool IsTerminal => State.IsTerminal();
}

/// <summary>
/// A value read from the journal, and whether it could be read. <see cref="Value"/> is set either
/// way; the flag is what keeps an empty stand-in from looking like a real answer.
/// </summary>
public readonly record struct JournalRead<T>
{
    private JournalRead(T value, bool unreadable)
    {
        Value = value;
        Unreadable = unreadable;
    }

    public T Value { get; }

    public bool Unreadable { get; }

    public static JournalRead<T> Read(T value) => new(value, false);
    /// <summary>
    /// The value passed in comes back as Value with Unreadable true, so callers must check the flag
    /// before they trust an empty result.
    /// </summary>
    public static JournalRead<T> CouldNotRead(T empty) => new(empty, true);
}
