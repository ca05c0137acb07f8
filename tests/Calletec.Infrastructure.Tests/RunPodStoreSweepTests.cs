/*
 * Exercises the sweep that deletes unused rented stores and a move between standing stores,
 * against in-memory fakes. The fake store list reports a fixed install tag and can be set to fail
 * on listing or deletion. A sweep must delete only this install's stores outside the kept set and
 * must delete nothing when listing fails. A move whose old store cannot be deleted must keep that
 * store recorded as leaving.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Tests;

/// <summary>The store sweep deletes only this install's stores that nothing keeps, and survives RunPod's refusals.</summary>
public class RunPodStoreSweepTests
{
    /// <summary>
    /// Two install tags; the fake reports Mine as this install, and NameFor embeds the tag in a
    /// store name.
    /// </summary>
    private const string Mine = "aaaaaaaaaaaa";
    private const string Theirs = "bbbbbbbbbbbb";

    [Fact]
    public async Task Only_this_installs_unkept_stores_are_deleted()
    {
        // One unkept store of this install, one it keeps, one from another install and one with an
        // untagged name.
        var stores = new Stores(
            Listing("v-mine", RentedRunStore.NameFor(Mine, "t1")),
            Listing("v-kept", RentedRunStore.NameFor(Mine, "t2")),
            Listing("v-theirs", RentedRunStore.NameFor(Theirs, "t3")),
            Listing("v-old", "calletec-untagged"));

        // The set holds volume ids, not store names.
        var removed = await stores.SweepAsync(new HashSet<string> { "v-kept" });

        // Another install's tagged store is on the account, so the untagged one is not claimed.
        Assert.Equal(["v-mine"], removed.Select(store => store.VolumeId));
        Assert.Equal(["v-mine"], stores.Deleted);
    }

    [Fact]
    public async Task A_refused_listing_deletes_nothing()
    {
        // Listing throws, and the sweep must return empty rather than fail.
        var stores = new Stores(Listing("v-mine", RentedRunStore.NameFor(Mine, "t1"))) { ListFails = true };

        var removed = await stores.SweepAsync(new HashSet<string>());

        Assert.Empty(removed);
        Assert.Empty(stores.Deleted);
    }

    [Fact]
    public async Task A_move_whose_old_store_is_not_deleted_keeps_that_store_recorded()
    {
        // Every deletion throws, so the old store of the move can never be removed.
        var stores = new Stores { DeleteFails = true };
        RentedRunStore Standing(string volume) => new(volume, "EU-RO-1", mounted: false, adopted: false, standing: true);
        // The current standing store is v-new, with v-old recorded as the one being left.
        var record = new Record { Current = new StandingStore(Standing("v-new"), 10, DateTimeOffset.UnixEpoch, [], Standing("v-old")) };
        var journal = new InMemoryJobJournal();
        using var change = new StandingStoreSwitch(record, stores, new NoPlace(), new RentedRunStoreOwnership("", journal, TimeProvider.System),
            new BaseModelCatalogue([new Krea2Profile()]), journal, TimeProvider.System);

        Assert.False(await change.SettleMoveAsync());
        // The failed move leaves the record still naming v-old as leaving instead of dropping it.
        Assert.Equal("v-old", record.Current?.Leaving?.VolumeId);
    }

    private static RentedRunStoreListing Listing(string volume, string name) =>
        new(new RentedRunStore(volume, "EU-RO-1", mounted: false, adopted: false, standing: false), name, 10);

    private sealed class Stores(params RentedRunStoreListing[] listed) : IRentedRunStores
    {
        public bool ListFails { get; init; }

        public bool DeleteFails { get; init; }

        public List<string> Deleted { get; } = [];

        public string ThisInstall => Mine;

        public bool HasS3Key => true;

        /// <summary>
        /// The throw happens when the method is called, not inside a returned task, so the sweep
        /// has to handle a synchronous exception.
        /// </summary>
        public Task<IReadOnlyList<RentedRunStoreListing>> ListOursAsync(CancellationToken cancellationToken = default) =>
            ListFails
                ? throw new RunPodException(RunPodFailure.ServiceError, "RunPod failed.")
                : Task.FromResult<IReadOnlyList<RentedRunStoreListing>>(listed);

        public Task<bool> DeleteAsync(RentedRunStore store, CancellationToken cancellationToken = default)
        {
            if (DeleteFails)
                throw new RunPodException(RunPodFailure.ServiceError, "RunPod failed.");
            Deleted.Add(store.VolumeId);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The members no test here uses throw, so an unexpected call fails loudly.
        /// </summary>
        public Task<RentedRunStore> CreateAsync(string dataCentre, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<RentedRunStore> CreateStandingAsync(string dataCentre, int gigabytes, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public IAssetTransport TransportFor(RentedRunStore store) => new FileSystemAssetTransport(Path.Combine(Path.GetTempPath(), "calletec-no-store-" + store.VolumeId));

        public RentedStoreHandle HandleFor(RentedRunStore store) => throw new NotSupportedException();
    }

    private sealed class Record : IStandingStoreRecord
    {
        public StandingStore? Current { get; set; }

        /// <summary>
        /// Stores the value and reports success for any non-null store.
        /// </summary>
        public bool Write(StandingStore store) => (Current = store) is not null;

        /// <summary>
        /// Clears whatever is current, whatever volume id is passed.
        /// </summary>
        public void Clear(string volumeId) => Current = null;

        public void NoteLikeness(string volumeId, string sha256, long length) { }
    }

    private sealed class NoPlace : IRentedStorePlacer
    {
        public Task<RentedStorePlace> PlaceAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<string> PlaceStandingAsync(string awayFrom, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
