using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Tests;

/// <summary>
/// Remote submission costing: a guarded submission is priced before anything is rented, and
/// refused when the balance cannot carry it or when no costing is known.
/// </summary>
public class RunPodSubmissionCostingTests
{
    private readonly RunPodJobSubmissionGuard _guard = new(new PassingHealthGate());

    [Fact]
    public async Task A_costed_submission_carries_its_cost_hold_and_policy()
    {
        // Two hours at $1.50/h is $3.00; the half margin holds $4.50 of the $20 balance.
        var costing = new RemoteSubmissionCosting(TimeSpan.FromHours(2), 1.50m, 20m);

        var plan = await _guard.PrepareAsync("endpoint-1", costing);

        Assert.Equal(3.00m, plan.EstimatedCostUsd);
        Assert.Equal(4.50m, plan.RequiredCreditUsd);
        Assert.True(plan.BalanceDecision.IsAllowed);
        Assert.True(plan.HealthResult.Passed);
        Assert.True(plan.Policy.ExecutionTimeout >= TimeSpan.FromHours(2));
        Assert.True(plan.Policy.Ttl > plan.Policy.ExecutionTimeout);
    }

    [Theory]
    [InlineData(RentedBalanceCeiling.Permitted, false)]   // $4 is short of the $4.50 hold
    [InlineData(RentedBalanceCeiling.Estimate, true)]     // the caller's own estimate ($3) is the floor
    public async Task The_balance_ceiling_decides_whether_the_margin_must_be_covered(RentedBalanceCeiling ceiling, bool allowed)
    {
        var costing = new RemoteSubmissionCosting(TimeSpan.FromHours(2), 1.50m, 4m, balanceCeiling: ceiling);

        var prepare = () => _guard.PrepareAsync("endpoint-1", costing);

        if (allowed)
        {
            Assert.True((await prepare()).BalanceDecision.IsAllowed);
        }
        else
        {
            var refused = await Assert.ThrowsAsync<InsufficientBalanceException>(prepare);
            Assert.Equal(0.50m, refused.Shortfall);
        }
    }

    [Fact]
    public async Task Without_a_costing_source_every_rented_submission_is_refused()
    {
        IRemoteSubmissionCostingSource source = new UncostedSubmissionCostingSource();

        await Assert.ThrowsAsync<UncostedSubmissionException>(
            () => source.CostingForAsync(new JobRequest("render")).AsTask());
    }

    private sealed class PassingHealthGate : IRunPodEndpointHealthGate
    {
        public Task<EndpointHealthGateResult> EnsureReadyAsync(
            string endpointId, int targetMaxWorkers = 1, bool forceRestore = false, CancellationToken cancellationToken = default) =>
            Task.FromResult(new EndpointHealthGateResult(endpointId, Passed: true, WarmUp: false, Listing: null));
    }
}
