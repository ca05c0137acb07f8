namespace Calletec.Infrastructure.RunPod;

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
    double? PaceMemoryGb = null,
    RentedModelFetch? Fetch = null);
