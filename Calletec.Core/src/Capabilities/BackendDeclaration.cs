/*
 * What an execution backend declares about itself: the capabilities it serves, how its cost is
 * stated, the limits on what it takes and keeps, and its privacy posture.
 */
namespace Calletec.Core.Capabilities;

/// <summary>A kind of work a backend can do.</summary>
public enum Capability
{
    TrainAdapter,
    RenderImage,
}

/// <summary>How a backend states its cost: a rate per second or per generation.</summary>
public sealed record BackendCost(CostShape Shape, decimal Rate)
{
    public static BackendCost Unstated { get; } = new(CostShape.Unstated, 0m);

    public static BackendCost PerSecond(decimal rate) => new(CostShape.PerSecond, rate);

    public static BackendCost PerGeneration(decimal rate) => new(CostShape.PerGeneration, rate);
}

/// <summary>The most a backend takes in one payload, how long a job may run and how long its result is kept.</summary>
public sealed record BackendLimits
{
    public long PayloadCeilingBytes { get; init; } = long.MaxValue;

    public TimeSpan ExecutionTimeout { get; init; } = Timeout.InfiniteTimeSpan;

    public TimeSpan ResultExpiry { get; init; } = Timeout.InfiniteTimeSpan;
}

/// <summary>A backend's declaration of itself.</summary>
public sealed record BackendDeclaration
{
    public required string BackendId { get; init; }

    public IReadOnlySet<Capability> Capabilities { get; init; } = new HashSet<Capability>();

    public BackendCost Cost { get; init; } = BackendCost.Unstated;

    public BackendLimits Limits { get; init; } = new();

    public PrivacyPosture Privacy { get; init; }
}
