/*
 * Chooses the data centre a rented storage pod is created in. Both public entry points resolve a
 * `RunPlaceRule` first and throw `RentedEndpointUnavailableException` when it is refused. They
 * then read the GPU catalogue once, treating a failed read as no reading, and hand the rule, the
 * ticked card and the reading to static choosers. `Choose` demands the ticked card be in stock
 * within the rule's data centres: it prefers a store-holding place ranked by the card's
 * availability, else the store place nearest the card's best-stocked place. `ChooseStanding` drops
 * the place work keeps away from and ranks by stock without requiring any.
 */
using Calletec.Core.Project;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Where a rented store's pod lands, decided at the moment it runs: the ticked
/// card's stock across the data centres a place pass has proved holding a pod
/// (<see cref="IRunPlaceChoiceStore"/>) — a card in several, leaving where it is best stocked —
/// else the nearest place that still holds one.
/// </summary>
public sealed class RentedStorePlacer : IRentedStorePlacer
{
    /// <summary>
    /// The dependencies are injected once and only read afterwards. The class keeps no state
    /// between calls.
    /// </summary>
    private readonly IRentedGpuChoiceStore _rentedGpu;
    private readonly IGpuCatalogueFeed _catalogue;
    private readonly IDataCenterCatalogueFeed _dataCentres;
    private readonly IRunPlaceChoiceStore _places;
    private readonly IS3ApiPresence _s3Hosts;

    public RentedStorePlacer(
        IRentedGpuChoiceStore rentedGpu,
        IGpuCatalogueFeed catalogue,
        IDataCenterCatalogueFeed dataCentres,
        IRunPlaceChoiceStore places,
        IS3ApiPresence s3Hosts)
    {
        ArgumentNullException.ThrowIfNull(rentedGpu);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(dataCentres);
        ArgumentNullException.ThrowIfNull(places);
        ArgumentNullException.ThrowIfNull(s3Hosts);
        _rentedGpu = rentedGpu;
        _catalogue = catalogue;
        _dataCentres = dataCentres;
        _places = places;
        _s3Hosts = s3Hosts;
    }

    public async Task<RentedStorePlace> PlaceAsync(CancellationToken cancellationToken = default)
    {
        // The ticked card is checked before any network call, so with no card chosen the method
        // throws `NoPoolChosen` without resolving places.
        var ticked = _rentedGpu.Choice
                     ?? throw new RentedEndpointUnavailableException(RentedEndpointStatus.NoPoolChosen);
        var resolved = await RunPlaceRule
            .ResolveForAStoreAsync(_dataCentres, _places, _s3Hosts, cancellationToken).ConfigureAwait(false);
        // A rule that is not placed, or is placed with no rule object, is refused with the
        // resolver's own refusal attached.
        if (!resolved.IsPlaced || resolved.Rule is not { } rule)
            throw new RentedEndpointUnavailableException(
                RentedEndpointStatus.PlaceRefused, RentedEndpointLifecycle.Refusal(resolved));
        // The catalogue is read only after the rule resolves. A failed read becomes null, which
        // `Choose` answers with the first store-holding place.
        var reading = await ReadCatalogueAsync(cancellationToken).ConfigureAwait(false);
        return Choose(ticked, rule, reading);
    }

    /// <summary>The store that has to keep standing: awayFrom is the site work keeps away from,
    /// else none — a place other than it is chosen among the places that hold a store.</summary>
    public async Task<string> PlaceStandingAsync(string? awayFrom, CancellationToken cancellationToken = default)
    {
        var resolved = await RunPlaceRule
            .ResolveForAStoreAsync(_dataCentres, _places, _s3Hosts, cancellationToken).ConfigureAwait(false);
        if (!resolved.IsPlaced || resolved.Rule is not { } rule)
            throw new RentedEndpointUnavailableException(
                RentedEndpointStatus.PlaceRefused, RentedEndpointLifecycle.Refusal(resolved));
        // Unlike `PlaceAsync`, no ticked card is required here; without one the first remaining
        // place is chosen.
        var ticked = _rentedGpu.Choice;
        var reading = await ReadCatalogueAsync(cancellationToken).ConfigureAwait(false);
        return ChooseStanding(ticked, rule, reading, awayFrom);
    }

    /// <summary>Where the standing order's pod is carried: every proven place but the one work
    /// keeps away from, and — where the ticked card reads in the catalogue — the place where it
    /// is best stocked. The first remaining place on no reading or no matching card.</summary>
    public static string ChooseStanding(RentedGpuChoice? ticked, RunPlaceRule rule, GpuCatalogueReading? reading,
        string? awayFrom = null)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // `awayFrom` is trimmed and compared case-insensitively. For example, places ["EU-RO-1",
        // "US-TX-3"] with awayFrom " eu-ro-1 " leave ["US-TX-3"].
        var placesWorthHolding = string.IsNullOrWhiteSpace(awayFrom)
            ? rule.StoreDataCenterIds
            : rule.StoreDataCenterIds
                .Where(id => !string.Equals(id, awayFrom.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
        // When excluding `awayFrom` empties the list, or the rule had no store places at all, the
        // store cannot stand anywhere and this throws.
        if (placesWorthHolding.Count == 0)
            throw new RentedStoreNotPlaceableException(
                rule.Choice, rule.DataCenterIds, rule.AnyStorePlaceUnread);
        // Without a ticked card, a reading, or a matching catalogue member, the order of the
        // rule's store places decides.
        var member = ticked is null || reading is null
            ? null
            : CatalogueGpuOffers.TickedMember(reading, ticked);
        return member is null
            ? placesWorthHolding[0]
            : BestStocked(member, placesWorthHolding);
    }

    /// <summary>
    /// The one placement decision, over the names read and the proven rule. Null reading: the
    /// first place that holds a store — nothing is gained by ranking placements blind.
    /// No such card in the catalogue, or none in stock within the pin: the card cannot be placed.
    /// </summary>
    public static RentedStorePlace Choose(RentedGpuChoice ticked, RunPlaceRule rule, GpuCatalogueReading? reading)
    {
        ArgumentNullException.ThrowIfNull(ticked);
        ArgumentNullException.ThrowIfNull(rule);
        var pool = rule.DataCenterIds;
        var holdingStores = rule.StoreDataCenterIds;
        // The store list is checked before the reading, so a rule with no store places throws even
        // when the catalogue was read.
        if (holdingStores.Count == 0)
            throw new RentedStoreNotPlaceableException(rule.Choice, pool, rule.AnyStorePlaceUnread);
        // A null reading gives the first store place with `BesideTheCard: false`.
        if (reading is null)
            return new RentedStorePlace(holdingStores[0], BesideTheCard: false);
        var member = CatalogueGpuOffers.TickedMember(reading, ticked);
        // Either no matching card or no stock among the rule's data centres throws. The exception
        // lists where the card is stocked outside them, or nothing if the card is unknown.
        if (member is null || !CatalogueGpuOffers.IsInStock(CatalogueGpuOffers.PinnedStock(member, pool)))
            throw new RentedCardNotPlaceableException(
                ticked,
                pool,
                member is null ? [] : CatalogueGpuOffers.StockedOutsideThePin(member, pool));
        var placed = CatalogueGpuOffers.PinnedDataCentres(member, holdingStores);
        // When the card is stocked at a store-holding place, the best of those is returned with
        // `BesideTheCard: true`. Otherwise the card's best-stocked pinned place is mapped to the closest
        // store place, with `BesideTheCard: false`.
        return placed.Count > 0
            ? new RentedStorePlace(BestStocked(member, placed), BesideTheCard: true)
            : new RentedStorePlace(
                Nearest(BestStocked(member, CatalogueGpuOffers.PinnedDataCentres(member, pool)),
                    holdingStores, rule),
                BesideTheCard: false);
    }

    /// <summary>
    /// Where a store stands to be near a job: the place whose site the job's site also has, else
    /// one in the same region, else the first place that holds a store.
    /// </summary>
    public static string Nearest(
        string dataCentre,
        IReadOnlyList<string> withAStore,
        RunPlaceRule rule)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);
        ArgumentNullException.ThrowIfNull(withAStore);
        ArgumentNullException.ThrowIfNull(rule);
        if (withAStore.Count == 0)
            throw new ArgumentException(
                "A store is placed near a card only where some place can hold one.", nameof(withAStore));
        // Same site first: a job at "EU-RO-1" takes a store at "EU-RO-2" over any other region.
        var site = SiteOf(dataCentre);
        foreach (var candidate in withAStore)
        {
            if (string.Equals(SiteOf(candidate), site, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }
        // The region comes from the rule's store facts. With no region known for the job's place,
        // this step is skipped.
        var region = rule.StoreFactsOf(dataCentre)?.Region;
        if (!string.IsNullOrWhiteSpace(region))
        {
            foreach (var candidate in withAStore)
            {
                if (string.Equals(rule.StoreFactsOf(candidate)?.Region, region, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }
        // With neither a site nor a region match, list order decides.
        return withAStore[0];
    }

    /// <summary>
    /// The candidate where the card's stock reads highest; the earliest on a tie.
    /// </summary>
    private static string BestStocked(GpuPoolMember member, IReadOnlyList<string> candidates)
    {
        // Only a strictly higher rank replaces the current best, so ties keep the earliest. For
        // example, ranks Low, High, High pick the second candidate. Callers must pass a non-empty
        // list.
        var best = candidates[0];
        var bestRank = Rank(member, best);
        foreach (var candidate in candidates.Skip(1))
        {
            var rank = Rank(member, candidate);
            if (rank > bestRank)
            {
                best = candidate;
                bestRank = rank;
            }
        }
        return best;
    }

    private static int Rank(GpuPoolMember member, string dataCentre)
    {
        // A null offer list, an absent place, or an unrecognised availability all rank 0, level
        // with having no stock.
        foreach (var offer in member.DataCenters ?? [])
        {
            if (!string.Equals(offer.Id, dataCentre, StringComparison.OrdinalIgnoreCase)) continue;
            return offer.Availability switch
            {
                RunPodAvailability.High => 3,
                RunPodAvailability.Medium => 2,
                RunPodAvailability.Low => 1,
                _ => 0,
            };
        }
        return 0;
    }

    /// <summary>One site: the part of the identifier before its last dash ("EU-RO" of
    /// "EU-RO-1").</summary>
    private static string SiteOf(string dataCentre)
    {
        var trimmed = dataCentre.Trim();
        var dash = trimmed.LastIndexOf('-');
        // Splitting at the last dash keeps multi-part sites: "EU-RO-1" gives "EU-RO". With no
        // dash, or only a leading one, the whole trimmed name is the site.
        return dash <= 0 ? trimmed : trimmed[..dash];
    }

    /// <summary>One read of the catalogue; null where it failed or was not read.</summary>
    private async Task<GpuCatalogueReading?> ReadCatalogueAsync(CancellationToken cancellationToken)
    {
        try
        {
            var read = await _catalogue.ReadAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            // Only a `Read` status yields the reading. Other statuses, and a `RunPodException`,
            // give null, and the choosers then fall back to list order.
            return read.Status == GpuCatalogueStatus.Ready ? read.Reading : null;
        }
        catch (RunPodException)
        {
            return null;
        }
    }
}
