using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Tests;

/// <summary>The balance guard: the credit a paid run holds before it starts, and its refusal.</summary>
public class RunPodBalanceTests
{
    [Fact]
    public void A_run_needs_its_estimate_plus_the_margin_before_it_starts()
    {
        // 90 minutes at $2/h is $3.00; the default half margin makes the hold $4.50.
        var required = RunPodBalanceGuard.RequiredCredit(TimeSpan.FromMinutes(90), 2m);

        Assert.Equal(4.50m, required);
        Assert.True(RunPodBalanceGuard.Evaluate(4.50m, required).IsAllowed);
        Assert.False(RunPodBalanceGuard.Evaluate(4.49m, required).IsAllowed);
    }

    [Theory]
    [InlineData(0, 1)]      // a plan with no estimate still holds a minute
    [InlineData(-5, 1)]
    [InlineData(45, 45)]
    public void A_training_plan_holds_at_least_a_minute(int estMinutes, int heldMinutes)
    {
        var plan = new TrainingPlan(10, 1, 1, 10, 10, 0, 20000, estMinutes, []);

        var required = RunPodBalanceGuard.RequiredCredit(plan, 60m, marginFraction: 0);

        Assert.Equal(heldMinutes, required);
    }

    [Fact]
    public void A_free_run_is_allowed_whatever_the_balance()
    {
        Assert.True(RunPodBalanceGuard.Evaluate(-3m, TimeSpan.FromHours(1), 0m).IsAllowed);
    }

    [Fact]
    public void A_short_balance_is_refused_with_both_figures()
    {
        var refused = Assert.Throws<InsufficientBalanceException>(
            () => RunPodBalanceGuard.EnsureSufficientBalance(1m, TimeSpan.FromHours(1), 2m));

        Assert.Equal(1m, refused.AvailableBalance);
        Assert.Equal(3m, refused.RequiredCredit);
        Assert.Equal(2m, refused.Shortfall);
    }

    [Fact]
    public void Credit_is_shown_as_the_runs_it_covers()
    {
        // Each run holds $4.50 ($3.00 estimate + margin); $10 covers two and a fifth into a third.
        var coverage = RunPodBalanceGuard.Coverage(10m, TimeSpan.FromMinutes(90), 2m);

        Assert.True(coverage.CoversOne);
        Assert.Equal(2, coverage.WholeRuns);
        Assert.Equal(1m / 4.5m, coverage.IntoTheNext);

        var estimateOnly = RunPodBalanceGuard.Coverage(3.5m, TimeSpan.FromMinutes(90), 2m);
        Assert.False(estimateOnly.CoversOne);
        Assert.True(estimateOnly.CoversTheEstimateOnly);
    }
}
