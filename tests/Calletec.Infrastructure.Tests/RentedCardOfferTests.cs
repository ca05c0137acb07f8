/*
 * Covers choosing rented cards and choosing where a rented run goes. Offers are taken from a fixed
 * catalogue reading, filtered by stock in the pinned data centre and by the profile's memory
 * floor. Placement is resolved from a fixed data-centre feed, first with no stored choice and then
 * with one.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.Tests;

/// <summary>Which rented cards a training run is offered: in stock where it is pinned, and big enough.</summary>
public class RentedCardOfferTests
{
    /// <summary>
    /// The card's id doubles as its name and each place as a data-centre id and name. Card-level
    /// availability is Unknown, so stock comes from the per-place entries.
    /// </summary>
    private static GpuPoolMember Card(string id, int memoryGb, decimal? price, params (string Place, RunPodAvailability Stock)[] stock)
        => new(id, id, memoryGb, price, RunPodAvailability.Unknown, [.. stock.Select(s => new RunPodDataCenterStock(s.Place, s.Place, s.Stock))]);

    [Fact]
    public void Only_cards_in_stock_where_the_run_is_pinned_and_above_the_memory_floor_are_offered()
    {
        var at = DateTimeOffset.UnixEpoch;
        var reading = new GpuCatalogueReading(at,
        [
            new GpuPoolQuote("ADA_24", [Card("RTX 4090", 24, 0.69m, ("EU-RO-1", RunPodAvailability.High))], 0.69m, RunPodAvailability.High, GpuPoolMeasurement.Measured, at),
            new GpuPoolQuote("ADA_48_PRO",
            [
                Card("L40S", 48, null, ("EU-RO-1", RunPodAvailability.Low), ("US-TX-3", RunPodAvailability.High)),
                Card("RTX A6000", 48, 0.49m, ("EU-RO-1", RunPodAvailability.None)),
            ], 0.86m, RunPodAvailability.Low, GpuPoolMeasurement.Measured, at),
            new GpuPoolQuote("AMPERE_80", [Card("A100 80GB", 80, 1.64m, ("US-TX-3", RunPodAvailability.High))], 1.64m, RunPodAvailability.High, GpuPoolMeasurement.Measured, at),
        ]);
        var profile = new Krea2Profile();

        // Pinned to EU-RO-1, RTX 4090 is in stock but too small, the A6000 has no stock there and
        // the A100 is stocked only in US-TX-3, which leaves the L40S.
        var offered = CatalogueGpuOffers.InStockNow(profile, reading, ["EU-RO-1"]).ToList();

        var only = Assert.Single(offered);
        // The L40S has no price of its own, so the offer carries its pool's 0.86 quote.
        Assert.Equal(("L40S", "ADA_48_PRO", RunPodAvailability.Low, 0.86m), (only.Card.Id, only.Pool, only.Stock, only.Card.PricePerHour));
        Assert.True(GpuOfferPolicy.Judge(profile, only.Card, 1024).CanRent);
        Assert.False(GpuOfferPolicy.Judge(profile, new RentableGpu("RTX 4090", "RTX 4090", 24, 0.69m), 1024).CanRent);
        // The comparison is strict: 48 is lesser than 80, and 80 is not lesser than itself.
        Assert.True(GpuOfferPolicy.IsLesserThan(48, 80));
        Assert.False(GpuOfferPolicy.IsLesserThan(80, 80));
    }
}

/// <summary>Where a rented run may go, before and after the owner chose.</summary>
public class RunPlaceRuleTests
{
    /// <summary>
    /// Always returns the same two data centres, one European and one North American.
    /// </summary>
    private sealed class Feed : IDataCenterCatalogueFeed
    {
        public Task<DataCenterCatalogueResult> ReadAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(DataCenterCatalogueResult.Ready(new DataCenterCatalogueReading(DateTimeOffset.UnixEpoch,
            [
                new RunPodDataCenter("EU-RO-1", "Romania", "Europe", true, ["NVME"]),
                new RunPodDataCenter("US-TX-3", "Texas", "North America", true, ["NVME"]),
            ])));
    }

    /// <summary>
    /// Holds the choice in memory; IsChosen stays false until a test sets Choice.
    /// </summary>
    private sealed class Places : IRunPlaceChoiceStore
    {
        public RunPlaceChoice? Choice { get; set; }

        public bool IsChosen => Choice is not null;
    }

    [Fact]
    public async Task Before_a_place_is_chosen_the_run_goes_where_the_place_screen_shows_and_after_where_it_was_chosen()
    {
        var places = new Places();
        // The default follows the machine's region, so the expected ids below branch on whether
        // that default allows anywhere.
        var shown = RunPlaceChoice.DefaultFor(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);

        var unchosen = await Calletec.Infrastructure.RunPod.Provision.RunPlaceRule.ResolveAsync(new Feed(), places);
        Assert.True(unchosen.IsPlaced);
        Assert.Equal(shown.Anywhere ? ["EU-RO-1", "US-TX-3"] : ["EU-RO-1"], unchosen.Rule!.DataCenterIds);

        // Once EuropeOnly is stored, the region default no longer matters.
        places.Choice = RunPlaceChoice.EuropeOnly;
        var chosen = await Calletec.Infrastructure.RunPod.Provision.RunPlaceRule.ResolveAsync(new Feed(), places);
        Assert.Equal(["EU-RO-1"], chosen.Rule!.DataCenterIds);
    }
}
