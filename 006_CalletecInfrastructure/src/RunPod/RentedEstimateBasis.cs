namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Which way a rented run learned what one of its steps costs in time, so the screen can say it rather
/// than dress an estimate up as a fact.
/// </summary>
public enum RentedPaceSource
{
    /// <summary>This pool's own clock measured it. Spoken as a timing.</summary>
    Measured = 0,

    /// <summary>A history remembers this same (architecture, gradient checkpointing) shape. Spoken as a borrowed timing.</summary>
    HistoryOfThisShape = 1,

    /// <summary>
    /// No measurement and no history: the card's compute class carries the timing.
    /// </summary>
    CardClassBenchmark = 2
}

/// <summary>
/// What a rented run's time estimate rests on: where the pace came from, how many steps it covers, and
/// the pool and card it was taken for.
/// </summary>
public sealed record RentedEstimateBasis(
    RentedPaceSource Source,
    int TotalSteps,
    string? Pool = null,
    string? Card = null,
    string? CardName = null,
    int? ClassMemoryGb = null,
    double? SecondsPerStep = null,
    string? PaceCardName = null,
    int? PaceCardMemoryGb = null,
    RentedModelFetch? Fetch = null);
