/*
 * Declares two init-only job shapes: JobRequest takes its kind in the constructor and may carry
 * parameters and an entitlement pass, while JobSnapshot needs an id, kind and state, and its
 * Progress starts as a new JobProgress, so it is non-null unless replaced.
 */
using System.Diagnostics;

namespace Calletec.Infrastructure.Jobs;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class JobSnapshot
{
    public required JobId Id { get; init; }
    public required string Kind { get; init; }
    public required JobState State { get; init; }
    public JobProgress Progress { get; init; } = new();
    public string? Error { get; init; }
    public DateTimeOffset SubmittedUtc { get; init; }
    public DateTimeOffset? StartedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class JobRequest
{
    public JobRequest(string kind) => Kind = kind;
    public string Kind { get; init; }
    public IReadOnlyDictionary<string, string>? Parameters { get; init; }
    public string? EntitlementPass { get; init; }
}
