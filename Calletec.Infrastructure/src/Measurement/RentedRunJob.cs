/*
 * Three immutable fact bundles about one rented run: the job's scalars, the card's scalars with a
 * label for their origin, and the journal's line count and stamp span. Only SubmittedUtc and
 * Terminal on the job, and Source on the card, are never null. The journal bundle has no nullable
 * members.
 */
namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// One durable-job fact bundle for the rented-run result record: the job's
/// scalars. Missing scalars are null.
/// </summary>
public sealed record RentedRunJobFacts(
    string? LocalId,
    string? RemoteId,
    string? EndpointId,
    string? Kind,
    DateTimeOffset SubmittedUtc,
    string? State,
    bool Terminal,
    string? Error,
    string? ErrorDetail,
    string? RunStamp,
    long? PhotographBytes);

/// <summary>
/// One durable-card fact bundle for the rented-run result record: the card's
/// scalars. Missing scalars are null; <see cref="Source"/> names where the
/// facts came from (<see cref="JournalSource"/> / <see cref="NotRecordedSource"/> /
/// <see cref="SuppliedSource"/>).
/// </summary>
public sealed record RentedRunCardFacts(
    string? Name,
    string? Pool,
    string? DataCentre,
    string Source,
    int? VramTotalMb)
{
    /// <summary>
    /// These are stock labels for Source. Nothing here forces Source to be one of these three
    /// values.
    /// </summary>
    public const string JournalSource = "journal";

    public const string NotRecordedSource = "not recorded";

    /// <summary>
    /// This label sits beside the journal and not-recorded labels as a third possible origin for
    /// the card facts.
    /// </summary>
    public const string SuppliedSource = "supplied";
}

/// <summary>
/// The journal's provenance fact bundle: its line count, its first and last
/// stamps, and whether observation stamps were present.
/// </summary>
public sealed record RentedRunJournalFacts(
    int Lines,
    DateTimeOffset FirstUtc,
    DateTimeOffset LastUtc,
    bool ObservationStamps);
