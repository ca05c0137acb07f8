/*
 * Reads one card's offer out of a GPU catalogue reading: the catalogue entry of the card the user
 * ticked, its stock in the places a run is pinned to, and the places outside the pin that stock
 * it. A card with no per-place stock reported is judged on its overall availability. It also lists
 * every card that can be rented in the pinned places now.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

public static class CatalogueGpuOffers
{
    /// <summary>The ticked card's entry in its pool; null when the catalogue does not list it.</summary>
    public static GpuPoolMember? TickedMember(GpuCatalogueReading reading, RentedGpuChoice ticked)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(ticked);
        var quote = reading.Quote(ticked.Pool);
        return quote?.EligibleCards.FirstOrDefault(card =>
            string.Equals(card.Id, ticked.Card, StringComparison.OrdinalIgnoreCase)
            || string.Equals(card.Name, ticked.Card, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The card's best stock among the pinned places.</summary>
    public static RunPodAvailability PinnedStock(GpuPoolMember member, IReadOnlyList<string> pin)
    {
        ArgumentNullException.ThrowIfNull(member);
        ArgumentNullException.ThrowIfNull(pin);
        if (member.DataCenters is not { Count: > 0 } stocks)
            return member.Availability;
        return stocks
            .Where(stock => pin.Contains(stock.Id, StringComparer.OrdinalIgnoreCase))
            .Select(stock => stock.Availability)
            .DefaultIfEmpty(RunPodAvailability.None)
            .Max();
    }

    /// <summary>The ticked card's best stock among the pinned places; None when the catalogue does not list it.</summary>
    public static RunPodAvailability PinnedStock(GpuCatalogueReading reading, RentedGpuChoice ticked, IReadOnlyList<string> pin) =>
        TickedMember(reading, ticked) is { } member ? PinnedStock(member, pin) : RunPodAvailability.None;

    /// <summary>Whether a stock level means a card can be had now.</summary>
    public static bool IsInStock(RunPodAvailability stock) =>
        stock is RunPodAvailability.Low or RunPodAvailability.Medium or RunPodAvailability.High;

    /// <summary>The places outside the pin that stock the card.</summary>
    public static IReadOnlyList<string> StockedOutsideThePin(GpuPoolMember member, IReadOnlyList<string> pin)
    {
        ArgumentNullException.ThrowIfNull(member);
        ArgumentNullException.ThrowIfNull(pin);
        return [.. (member.DataCenters ?? [])
            .Where(stock => IsInStock(stock.Availability) && !pin.Contains(stock.Id, StringComparer.OrdinalIgnoreCase))
            .Select(stock => stock.Id)];
    }

    /// <summary>Of <paramref name="candidates"/>, the places that stock the card, in the candidates' order.</summary>
    public static IReadOnlyList<string> PinnedDataCentres(GpuPoolMember member, IReadOnlyList<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(member);
        ArgumentNullException.ThrowIfNull(candidates);
        if (member.DataCenters is not { Count: > 0 } stocks)
            return IsInStock(member.Availability) ? candidates : [];
        return [.. candidates.Where(id => stocks.Any(stock =>
            string.Equals(stock.Id, id, StringComparison.OrdinalIgnoreCase) && IsInStock(stock.Availability)))];
    }

    /// <summary>
    /// Every card of the reading that the pinned places have in stock now and that clears the
    /// rented memory floor and the least memory <paramref name="profile"/> trains in, with its pool
    /// and its best stock there.
    /// </summary>
    public static IEnumerable<(RentableGpu Card, string Pool, RunPodAvailability Stock)> InStockNow(
        IBaseModelProfile profile, GpuCatalogueReading reading, IReadOnlyList<string> pin)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(pin);
        var leastMb = HardwareMath.MinTotalVramMb(profile);
        foreach (var quote in reading.Pools)
        {
            foreach (var member in quote.EligibleCards)
            {
                if (!GpuOfferPolicy.MeetsRentedMemoryFloor(member.MemoryGb)
                    || HardwareMath.CatalogueMemoryMb(member.MemoryGb) < leastMb)
                    continue;
                var stock = PinnedStock(member, pin);
                if (!IsInStock(stock))
                    continue;
                var card = new RentableGpu(member.Id, member.Name, member.MemoryGb,
                    member.ServerlessPricePerHour ?? quote.ServerlessPricePerHour);
                yield return (card, quote.Pool, stock);
            }
        }
    }
}
