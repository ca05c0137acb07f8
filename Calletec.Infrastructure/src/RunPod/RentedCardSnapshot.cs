/*
 * The rented card chosen for one submission, read once so the costing, the stock check, the memory
 * sizing and the submission all use the same choice. If the user picks another card while the
 * submission is under way, or the estimate was priced on another card, the submission is refused
 * rather than run on a card nobody chose.
 */
namespace Calletec.Infrastructure.RunPod;

public sealed class RentedCardSnapshot
{
    private readonly IRentedGpuChoiceStore? _store;

    private RentedCardSnapshot(IRentedGpuChoiceStore? store, RentedGpuChoice? chosen)
    {
        _store = store;
        Chosen = chosen;
    }

    /// <summary>The card chosen when the snapshot was taken; null when none was.</summary>
    public RentedGpuChoice? Chosen { get; }

    /// <summary>Reads the store's choice once.</summary>
    public static RentedCardSnapshot Take(IRentedGpuChoiceStore? store) => new(store, store?.Choice);

    /// <summary>Throws when the store's choice is no longer the one taken.</summary>
    public void EnsureStillChosen()
    {
        var now = _store?.Choice;
        if (!Equals(now, Chosen))
            throw new RentedCardChoiceChangedException(Chosen, now);
    }

    /// <summary>Throws when the estimate was priced on a card other than the one taken.</summary>
    public void EnsurePricedFor(RentedEstimateBasis? basis)
    {
        if (basis?.Card is { Length: > 0 } pricedOn && Chosen is { } chosen
            && !string.Equals(pricedOn, chosen.Card, StringComparison.OrdinalIgnoreCase))
        {
            throw new RentedCardChoiceChangedException(Chosen, new RentedGpuChoice(basis.Pool ?? chosen.Pool, pricedOn));
        }
    }
}

/// <summary>The chosen rented card changed while a submission was being prepared; nothing was submitted.</summary>
public sealed class RentedCardChoiceChangedException(RentedGpuChoice? taken, RentedGpuChoice? now)
    : InvalidOperationException(
        "The card chosen for rented runs changed while this run was being prepared, so it was not sent. Start it again to run it on "
        + (now is null ? "no card" : now.Card) + ".")
{
    public RentedGpuChoice? Taken { get; } = taken;

    public RentedGpuChoice? Now { get; } = now;
}
