namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// RentedPlanReconciliation is the outcome of attaching a billed window to a committed plan: the plan as it
/// now stands and the window amount, billed dollars or a named refusal.
/// </summary>
/// <param name="Plan">The committed plan, carrying its actual when the window was billed.</param>
/// <param name="Amount">The window's billed dollars or its refusal.</param>
public sealed record RentedPlanReconciliation(RentedPlan Plan, PlanWindowAmount Amount)
{
    /// <summary>True when the window carried no attributable dollars.</summary>
    public bool IsRefused => Amount.IsRefused;
}
