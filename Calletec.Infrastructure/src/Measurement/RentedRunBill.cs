/*
 * Reads the job journal's rented submissions into one shared, deduplicated list of training runs,
 * and resolves a single run from that list by id prefix for commands that act on one paid run.
 * Submissions keeps only the two training kinds, keeps the first row per job id in journal order,
 * and then sorts by submission time. TryFind builds on that list and turns every failure into a
 * refusal message an operator can act on. RentedRunBill carries one run's cost split and uses its
 * read lag to decide whether the figure can still change.
 */
using System.Text.Json.Serialization;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// The host-side residue of one rented training submission: the journal's job
/// id, the backend's remote id when it reported one, the endpoint the run was
/// sent to, and when it was submitted.
/// </summary>
public sealed record RentedRunSubmission(
    JobId Id,
    string? RemoteId,
    string EndpointId,
    DateTimeOffset SubmittedUtc);

/// <summary>
/// The cost attribution for one rented submission at the price book's
/// on-demand draw basis, split into its GPU, CPU, disk and fee shares.
/// </summary>
/// <param name="WindowStartUtc">Start of the attributed window.</param>
/// <param name="WindowEndUtc">End of the attributed window.</param>
/// <param name="EndpointId">The endpoint the run executed on.</param>
/// <param name="Records">The journal records the attribution summed across.</param>
/// <param name="TotalUsd">The attributed hours' total at the on-demand draw basis.</param>
/// <param name="GpuUsd">The GPU rate's share of the total.</param>
/// <param name="CpuUsd">The CPU share of the total.</param>
/// <param name="DiskUsd">The attached storage's share of the total.</param>
/// <param name="FeeUsd">The fee's share of the total.</param>
/// <param name="ReadUtc">When <paramref name="TotalUsd"/> was read.</param>
/// <param name="ReadHoursAfterEnd">Hours the read came later than the run's end, or null when no run end is known.</param>
public sealed record RentedRunBill(
    DateTimeOffset WindowStartUtc,
    DateTimeOffset WindowEndUtc,
    string EndpointId,
    int Records,
    decimal TotalUsd,
    decimal GpuUsd,
    decimal CpuUsd,
    decimal DiskUsd,
    decimal FeeUsd,
    DateTimeOffset ReadUtc,
    double? ReadHoursAfterEnd = null)
{
    /// <summary>Hours after an attributed run ends when the bill no longer moves.</summary>
    public const double SettlesAfterHours = 6;

    /// <summary>Whether the attribution was read at least <see cref="SettlesAfterHours"/> after the run ended.</summary>
    [JsonIgnore]
    public bool Settled => ReadHoursAfterEnd is { } hours && hours >= SettlesAfterHours;
}

/// <summary>
/// The shared reads over the job journal's rented records, so the several
/// commands that reason about the paid run agree on what the record holds
/// instead of each re-reading it. Reads first occurrences only — the earliest
/// wins per id.
/// </summary>
public static class RentedRunSelection
{
    /// <summary>
    /// The job kinds the rented-run vocabulary prices: <c>train-pipeline</c>
    /// and <c>remote-train</c>.
    /// </summary>
    public static bool IsTrainingKind(string jobKind)
        => string.Equals(jobKind, "train-pipeline", StringComparison.Ordinal)
        || string.Equals(jobKind, "remote-train", StringComparison.Ordinal);

    /// <summary>
    /// Every submissions row in the journal whose kind is a training
    /// submission, ordered by submission time. Duplicate ids collapse to
    /// their first occurrence. An unreadable journal reads as empty — a
    /// caller wanting the distinction reads <see cref="IJobJournal.RentedSubmissions"/>.
    /// </summary>
    public static IReadOnlyList<RentedRunSubmission> Submissions(IJobJournal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        var read = journal.RentedSubmissions();
        // An unreadable journal and an empty one both come back as an empty list here, so TryFind
        // checks Unreadable itself to tell them apart.
        if (read.Unreadable) return [];
        // Deduplication happens before sorting, so a later journal row that repeats an id is
        // dropped even when its submission time is earlier.
        var seen = new HashSet<JobId>();
        var submissions = new List<RentedRunSubmission>();
        foreach (var record in read.Value)
        {
            // The kind is checked before the id is recorded, so a non-training row with the same
            // id never blocks a later training row.
            if (!IsTrainingKind(record.Kind)) continue;
            if (!seen.Add(record.Id)) continue;
            submissions.Add(new RentedRunSubmission(record.Id, record.RemoteId, record.EndpointId, record.SubmittedUtc));
        }
        // OrderBy is stable, so runs with equal submission times keep their journal order; the
        // newest run ends up last, which TryFind relies on through [^1].
        return [.. submissions.OrderBy(run => run.SubmittedUtc)];
    }

    /// <summary>
    /// Resolves one submitted run by a prefix of its id or of its RunPod id,
    /// or defaults to the most recent submission when the selector is blank.
    /// Refusals name the matches or the most recent submission so the caller
    /// points the operator at something specific.
    /// </summary>
    public static bool TryFind(
        IJobJournal journal,
        string? selector,
        out RentedRunSubmission? run,
        out string? refusal)
    {
        // This read only separates an unreadable journal from an empty one; Submissions reads the
        // journal again to build the actual list.
        var read = journal.RentedSubmissions();
        run = null;
        refusal = null;
        if (read.Unreadable)
        {
            refusal = "The job journal could not be read.";
            return false;
        }
        var submissions = Submissions(journal);
        if (submissions.Count == 0)
        {
            refusal = "The journal holds no rented training run.";
            return false;
        }
        // A null, empty or whitespace selector picks the newest run, which is the last one after
        // the time sort.
        if (string.IsNullOrWhiteSpace(selector))
        {
            run = submissions[^1];
            return true;
        }
        // Trimming makes " 3f2 " match like "3f2". Matching is a case-insensitive prefix test
        // against the job id's string form or the remote id, and a run with no remote id can match
        // only by job id.
        var wanted = selector.Trim();
        var matches = submissions.Where(candidate =>
            candidate.Id.ToString().StartsWith(wanted, StringComparison.OrdinalIgnoreCase) ||
            (candidate.RemoteId?.StartsWith(wanted, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        if (matches.Count == 0)
        {
            refusal =
                $"No rented training run's id starts with '{wanted}'. The journal holds {submissions.Count} rented training run(s); " +
                $"the most recent is {submissions[^1].Id} (RunPod {submissions[^1].RemoteId ?? "unknown"}).";
            return false;
        }
        // An ambiguous prefix is refused rather than guessed: with runs 3f2a… and 3f29…, the
        // selector "3f2" lists both and asks for more of the id.
        if (matches.Count > 1)
        {
            refusal =
                $"'{wanted}' names {matches.Count} rented training runs: " +
                string.Join(", ", matches.Select(
                    m => $"{m.Id} (RunPod {m.RemoteId ?? "unknown"})")) +
                ". Give more of the id.";
            return false;
        }
        // Exactly one run matched the prefix.
        run = matches[0];
        return true;
    }
}
