/*
 * Turns one card RunPod has in stock into a row for the rented-card picker. The constructor copies
 * the card's id, memory and hourly rate, then estimates the run's minutes from the training steps
 * plus any model fetch. From the rate and those minutes it works out the cost, and it has
 * TrainingExecutionChoiceCopy word the row. Everything is worked out once and exposed read-only,
 * so a new price, step count or fetch needs a new instance.
 */
using DradeDor.Controls;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;

using Calletec.Core.Training;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// One card RunPod has in stock for a rented run: the card, where it was found, and what the run
/// would cost on it.
/// </summary>
/// <param name="card">The card in stock, with what it costs to rent this hour.</param>
/// <param name="pool">RunPod's id for the data centre holding it — where a run on it would go.</param>
/// <param name="stock">How much of the card's kind RunPod has free in <paramref name="pool"/>.</param>
/// <param name="totalSteps">The steps the run will take, so minutes follow from the card's hourly rate.</param>
/// <param name="fetch">
/// What fetching the model to <paramref name="pool"/> will take. Its minutes join the run's length
/// and so its price. Absent when there is nothing to count for it.
/// </param>
public sealed class RentedCardOption
{
    /// <summary>
    /// Only card and pool are checked. A null card or a null or blank pool throws before any field
    /// is set, while stock, totalSteps and fetch are taken as given.
    /// </summary>
    public RentedCardOption(
        RentableGpu card,
        string pool,
        RunPodAvailability stock,
        int totalSteps,
        RentedModelFetch? fetch = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentException.ThrowIfNullOrWhiteSpace(pool);

        Id = card.Id;
        Pool = pool;
        Stock = stock;
        // When RentedRunCopy has no short name for the card's id, the row shows the card's own
        // Name instead.
        ShortName = RentedRunCopy.ShortName(card.Id) ?? card.Name;
        MemoryGb = card.MemoryInGb;
        PricePerHour = card.PricePerHour;
        Fetch = fetch;
        // Fetch minutes are added only when HardwareMath returns an estimate. If it returns null,
        // EstimatedMinutes stays null even when a fetch is known, and so does the cost.
        EstimatedMinutes = HardwareMath.RentedEstimateMinutes(card.Id, totalSteps) is { } steps
            ? steps + (fetch?.Minutes ?? 0)
            : null;
        // Cost is rate times minutes over sixty, rounded to cents with banker's rounding. For
        // example $0.69 an hour for 50 minutes gives 34.5 / 60 = 0.575, which rounds to 0.58.
        EstimatedCost = PricePerHour is { } price && EstimatedMinutes is { } minutes
            ? Math.Round(price * minutes / 60m, 2, MidpointRounding.ToEven)
            : null;

        CardLine = TrainingExecutionChoiceCopy.RentedCardHead(ShortName, MemoryGb, PricePerHour);
        RunLine = TrainingExecutionChoiceCopy.RentedRunTail(EstimatedMinutes, EstimatedCost, stock);
        // Line is the same head and tail as CardLine and RunLine, joined by the row separator.
        Line = TrainingExecutionChoiceCopy.RentedCardLine(ShortName, MemoryGb, PricePerHour, EstimatedMinutes, EstimatedCost, stock);
    }

    public string Id { get; }

    public string Pool { get; }

    public RunPodAvailability Stock { get; }

    public string ShortName { get; }

    public double MemoryGb { get; }

    public decimal? PricePerHour { get; }

    public int? EstimatedMinutes { get; }

    /// <summary>What fetching the model to this pool will take, if anything.</summary>
    public RentedModelFetch? Fetch { get; }

    /// <summary>What the run would cost on this card, when both its hourly rate and its time are known.</summary>
    public decimal? EstimatedCost { get; }

    /// <summary>The name and what the card costs to rent this hour — the reader's decision.</summary>
    public string CardLine { get; }

    /// <summary>How long the run takes on it and what it would cost, or that neither is known yet.</summary>
    public string RunLine { get; }

    public string Line { get; }

    /// <summary>Cheapest run first, then cards whose price alone is known, then the rest.</summary>
    public (int Group, decimal Cost, decimal Price, string Id) SortKey =>
        (EstimatedCost.HasValue ? 0 : PricePerHour.HasValue ? 1 : 2, EstimatedCost ?? 0, PricePerHour ?? 0, Id);

    /// <summary>
    /// A picker that shows the option as plain text gets the full row.
    /// </summary>
    public override string ToString() => Line;
}
