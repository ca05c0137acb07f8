/*
 * Defines the single record shape used for every journal entry, with a Kind that says which
 * optional fields matter. Submitted carries JobKind and Parameters, StateChanged carries State and
 * an optional Error, Progress carries Progress, and Note carries Note. Each static factory fills
 * exactly those fields and leaves the rest null.
 */
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Journal;

public enum JobJournalEntryKind
{
    Submitted,
    StateChanged,
    Progress,
    Note
}

/// <summary>
/// Being a record lets the journals copy it with a with-expression, as InMemoryJobJournal does to
/// swap in its own copy of the parameter map.
/// </summary>
public sealed record JobJournalEntry
{
    public required JobJournalEntryKind Kind { get; init; }

    public required JobId JobId { get; init; }

    public required DateTimeOffset TimestampUtc { get; init; }

    public string? JobKind { get; init; }

    public IReadOnlyDictionary<string, string>? Parameters { get; init; }

    public JobState? State { get; init; }

    public JobProgress? Progress { get; init; }

    public string? Error { get; init; }

    public string? Note { get; init; }

    public static JobJournalEntry Submitted(
        JobId id,
        string jobKind,
        IReadOnlyDictionary<string, string>? parameters,
        DateTimeOffset timestampUtc)
        => new()
        {
            Kind = JobJournalEntryKind.Submitted,
            JobId = id,
            TimestampUtc = timestampUtc,
            JobKind = jobKind,
            Parameters = parameters
        };

    public static JobJournalEntry StateChanged(
        JobId id,
        JobState state,
        DateTimeOffset timestampUtc,
        string? error = null)
        => new()
        {
            Kind = JobJournalEntryKind.StateChanged,
            JobId = id,
            TimestampUtc = timestampUtc,
            State = state,
            Error = error
        };

    public static JobJournalEntry Progressed(
        JobId id,
        JobProgress progress,
        DateTimeOffset timestampUtc)
        => new()
        {
            Kind = JobJournalEntryKind.Progress,
            JobId = id,
            TimestampUtc = timestampUtc,
            Progress = progress
        };

    public static JobJournalEntry Noted(JobId id, string note, DateTimeOffset timestampUtc)
    {
        // Only notes are checked for content; the other factories accept their arguments as given,
        // including null parameters.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        return new()
        {
            Kind = JobJournalEntryKind.Note,
            JobId = id,
            TimestampUtc = timestampUtc,
            Note = note
        };
    }
}
