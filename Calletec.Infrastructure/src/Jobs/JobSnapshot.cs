/*
 * Immutable view of one job at a point in time. Id, Kind and State must be set, while progress,
 * error, start and completion times stay null until given.
 */
namespace Calletec.Infrastructure.Jobs;

public sealed record JobSnapshot
{
    public required JobId Id { get; init; }
    public required string Kind { get; init; }
    public required JobState State { get; init; }
    public JobProgress? Progress { get; init; }
    public string? Error { get; init; }
    public DateTimeOffset SubmittedUtc { get; init; }
    public DateTimeOffset? StartedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
}
