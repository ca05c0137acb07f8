/*
 * Checks that the disk-backed records survive a restart by reading each one back with a new
 * instance over the same profile. The records are the data root with the previous one kept, the
 * consent wording version, and the compute intent. It also checks that RunInFlight stays held
 * until every hold is released, with a second dispose of the same hold counting once.
 */
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Tests.Start;

namespace DradeDor.Tests.Onboarding;

/// <summary>The data root, consent and run records as the app keeps them on disk.</summary>
public sealed class StoredRecordsTests
{
    [Fact]
    public void A_saved_data_root_is_read_back_by_a_new_store_and_the_old_one_becomes_previous()
    {
        using var profile = new TempProfile();
        string first = Path.Combine(profile.Root, "first"), second = Path.Combine(profile.Root, "second");
        // Each save uses its own store, so the second store must read the first root from disk to
        // keep it as the previous one.
        new JsonDataRootStore(profile).Save(DataRootLayout.For(first));
        new JsonDataRootStore(profile).Save(DataRootLayout.For(second));

        IDataRootStore reread = new JsonDataRootStore(profile);
        Assert.Equal(second, reread.Current!.Root);
        Assert.Equal(first, reread.PreviousRoot);
    }

    [Fact]
    public void A_recorded_consent_is_covered_after_a_restart()
    {
        using var profile = new TempProfile();
        new JsonConsentRecord(profile).Record(DateTimeOffset.UnixEpoch, wordingVersion: 2);

        IConsentRecord reread = new JsonConsentRecord(profile);
        Assert.True(reread.Covers(2));
        Assert.False(reread.Covers(3));
    }

    [Fact]
    public void A_saved_compute_intent_is_read_back_after_a_restart()
    {
        using var profile = new TempProfile();
        new JsonComputeIntentStore(profile).Save(ComputeIntent.RentedGpu);

        Assert.Equal(ComputeIntent.RentedGpu, new JsonComputeIntentStore(profile).Current);
    }

    [Fact]
    public void A_held_run_is_held_until_every_hold_is_released()
    {
        IRunInFlight runs = new RunInFlight();
        // Two holds, each released through its own disposable.
        IDisposable a = runs.Hold(), b = runs.Hold();
        a.Dispose();
        // Disposing the same hold again must not release b's hold as well.
        a.Dispose();
        Assert.Equal(RunPresence.Held, runs.Presence);
        b.Dispose();
        Assert.Equal(RunPresence.None, runs.Presence);
    }
}
