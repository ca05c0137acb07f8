using Calletec.Infrastructure.Storage;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// What one trim of the journal did: its outcome, the file's size before and after, how many lines
/// it dropped and how long appends were held for.
/// </summary>
public sealed record JobJournalTrim(
    JsonLinesRewriteOutcome Outcome,
    long BytesBefore,
    long BytesAfter,
    int LinesDropped,
    TimeSpan AppendsHeldFor);

/// <summary>
/// The size a journal must reach before it is trimmed, and how long to wait before trying again.
/// </summary>
internal sealed record JobJournalTrimPolicy(long FloorBytes, TimeSpan RetryAfter)
{
    /// <summary>Eight MiB, retried after 30 seconds.</summary>
    public static JobJournalTrimPolicy Default { get; } = new(
        FloorBytes: 8L * 1024 * 1024,
        RetryAfter: TimeSpan.FromSeconds(30));
}
