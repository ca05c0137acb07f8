/*
 * The records a plan journal holds: a content-addressed asset (its SHA-256, its length and where
 * it lives), the budget a plan runs under, and one journal line of a plan.
 */
namespace Calletec.Core.Plans;

/// <summary>An asset by content: its lower-case SHA-256, its length in bytes and where it lives.</summary>
public sealed record AssetReference(string Sha256, long Length, string Locator);

/// <summary>The most a plan may spend, in money and in time; null leaves a bound open.</summary>
public sealed record PlanBudget
{
    public decimal? CeilingUsd { get; init; }

    public TimeSpan? WallClock { get; init; }
}

/// <summary>One line of a plan journal; which fields are set depends on <see cref="Kind"/>.</summary>
public sealed record PlanRecord
{
    public PlanRecordKind Kind { get; init; }

    public string? PlanId { get; init; }

    public string? PlanKind { get; init; }

    public DateTimeOffset? CreatedUtc { get; init; }

    public int? StepCount { get; init; }

    public int? Index { get; init; }

    public string? Capability { get; init; }

    public IReadOnlyDictionary<string, string>? Scalars { get; init; }

    public IReadOnlyDictionary<string, AssetReference>? Assets { get; init; }

    public PlanBudget? Budget { get; init; }

    public StepOutcomeState? State { get; init; }

    public string? FailureText { get; init; }

    public DateTimeOffset? StartedUtc { get; init; }

    public DateTimeOffset? CompletedUtc { get; init; }

    public int? WorkerVersion { get; init; }

    public DateTimeOffset? HeartbeatUtc { get; init; }

    public PlanStopReason? StopReason { get; init; }
}
