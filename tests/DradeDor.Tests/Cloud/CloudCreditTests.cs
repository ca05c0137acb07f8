/*
 * Exercises two calculations that keep no state. `CloudGpuCreditPicture.For` turns a RunPod
 * balance reading and a training price into the figures shown for credit. `RemotePollPolicy` picks
 * how often a cloud job is polled and what request rate that gives. Each test builds its inputs
 * and reads the result directly.
 */
using Calletec.Core.Cloud;
using DradeDor.Sections.CloudGpu;

namespace DradeDor.Tests.Cloud;

/// <summary>The RunPod credit drawn as the trainings it covers, and the poll pace a cloud job is read at.</summary>
public sealed class CloudCreditTests
{
    /// <summary>
    /// The price every credit picture here is measured against. It puts one training at $1.00 and
    /// $1.50 with its margin.
    /// </summary>
    private static readonly CloudGpuTrainingPrice AnHourAtADollar = new("RTX 4090", 60, 1.00m, 1.00m);

    [Fact]
    public void A_read_balance_is_shown_as_the_whole_trainings_it_covers()
    {
        // One training costs $1.00 and asks for $1.50 with its margin, so $3.20 covers two.
        var picture = CloudGpuCreditPicture.For(RunPodCreditReading.Read(3.20m, DateTimeOffset.UnixEpoch), AnHourAtADollar);

        Assert.True(picture.CoversATraining);
        Assert.Equal("Covers 2 trainings", picture.Headline);
        Assert.False(picture.IsLow);
    }

    [Theory]
    [InlineData("1.20", "Your credit covers the run, not the margin. Start anyway asks first.")]
    [InlineData("0.50", "Your credit does not cover the run.")]
    public void Credit_short_of_one_training_says_whether_start_anyway_is_open(string balance, string quiet)
    {
        // Parsed with the invariant culture so the decimal point reads the same under any machine
        // locale. 1.20 lies between the $1.00 run and the $1.50 with margin, while 0.50 is below
        // both; that difference picks the tip wording.
        var picture = CloudGpuCreditPicture.For(RunPodCreditReading.Read(decimal.Parse(balance, System.Globalization.CultureInfo.InvariantCulture), DateTimeOffset.UnixEpoch), AnHourAtADollar);

        Assert.Equal("Less than one training", picture.Headline);
        Assert.True(picture.IsLow);
        Assert.Equal(quiet, picture.TipQuiet);
    }

    [Fact]
    public void An_unread_balance_draws_no_squares_and_guesses_no_coverage()
    {
        // An unreachable reading must not pose as zero: no squares, a null coverage, not marked
        // low, and a dash for the figure.
        var picture = CloudGpuCreditPicture.For(RunPodCreditReading.Unreachable, AnHourAtADollar);

        Assert.False(picture.HasSquares);
        Assert.Null(picture.Coverage);
        Assert.False(picture.IsLow);
        Assert.Equal("—", picture.Figure);
    }

    [Theory]
    [InlineData(PollAttention.Attended, 0, 1, 2)]
    [InlineData(PollAttention.Attended, 5, 1, 15)]
    [InlineData(PollAttention.Attended, 0, 4, 8)]
    [InlineData(PollAttention.Unattended, 0, 8, 60)]
    public void A_cloud_job_is_polled_no_faster_than_the_shared_rate_allows(PollAttention attention, int runningMinutes, int streams, int seconds)
    {
        // Each case pairs attention, minutes running and the number of polling streams with the
        // expected wait. For example, one attended stream just started waits 2 s, five minutes in
        // it waits 15 s, and four streams wait 8 s. The second assert ties each interval back to
        // the shared sustained request rate.
        var interval = RemotePollPolicy.IntervalFor(attention, TimeSpan.FromMinutes(runningMinutes), streams);

        Assert.Equal(TimeSpan.FromSeconds(seconds), interval);
        Assert.True(RemotePollPolicy.RequestsPerSecondAt(attention, TimeSpan.FromMinutes(runningMinutes), streams)
            <= RemotePollPolicy.SustainedRequestsPerSecond);
    }
}
