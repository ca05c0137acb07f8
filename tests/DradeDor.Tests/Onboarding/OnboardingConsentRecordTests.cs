/*
 * Checks the consent record's rules on an in-memory record used through its interface. A record
 * covers its own wording version and every lower one. A write at a version no higher than the
 * stored one changes nothing and raises no Recorded event. A newer write moves AttestedAtUtc while
 * FirstAttestedAtUtc keeps the earliest time.
 */
using DradeDor.Onboarding;

namespace DradeDor.Tests.Onboarding;

/// <summary>The consent record's rules: coverage by wording version, no downgrade, the first attestation kept.</summary>
public sealed class OnboardingConsentRecordTests
{
    /// <summary>
    /// A fixed instant, so the stored timestamps can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset First = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Fact]
    public void A_record_covers_its_wording_and_older_ones_and_states_the_age_standing()
    {
        IConsentRecord record = new InMemoryConsentRecord();
        Assert.False(record.Covers(2));
        Assert.Null(record.AgeStanding);

        record.Record(First, wordingVersion: 2);

        Assert.True(record.Covers(1));
        Assert.True(record.Covers(2));
        Assert.False(record.Covers(3));
        Assert.Equal(First, record.AgeStanding!.AttestedAtUtc);
    }

    [Fact]
    public void A_lower_or_equal_wording_writes_nothing_and_a_newer_one_keeps_the_first_time()
    {
        // Starts out holding version 2, so the first write below, also at version 2, is the no-op
        // case.
        IConsentRecord record = new InMemoryConsentRecord(First, wordingVersion: 2);
        var raised = 0;
        record.Recorded += (_, _) => raised++;

        record.Record(First.AddDays(1), wordingVersion: 2);
        Assert.Equal(0, raised);
        Assert.Equal(First, record.AttestedAtUtc);

        record.Record(First.AddDays(2), wordingVersion: 3);
        Assert.Equal(1, raised);
        Assert.Equal(First.AddDays(2), record.AttestedAtUtc);
        Assert.Equal(First, record.FirstAttestedAtUtc);
    }
}
