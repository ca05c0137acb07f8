/*
 * Represents a plan window as either a billed amount or a refusal with operator wording. Values
 * are built only through Billed and Refused, so a refused window always has a zero Amount, a
 * refusal other than None, and the wording from RentedPlanCopy.ReconciliationRefusal.
 */
namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// A bounded plan window's reconciled number. When the window cannot be
/// reconciled, the answer is a refusal with its reason — never a zero billed window.
/// </summary>
public sealed record PlanWindowAmount
{
    private PlanWindowAmount(decimal amount, PlanWindowRefusal refusal, string? reason)
    {
        Amount = amount;
        Refusal = refusal;
        Reason = reason;
    }

    /// <summary>The billed amount; zero when refused.</summary>
    public decimal Amount { get; }

    /// <summary>Why the window is not billed; <see cref="PlanWindowRefusal.None"/> when it is.</summary>
    public PlanWindowRefusal Refusal { get; }

    /// <summary>The operator wording of the refusal; null when billed.</summary>
    public string? Reason { get; }

    /// <summary>True when the window answered no number.</summary>
    public bool IsRefused => Refusal != PlanWindowRefusal.None;

    /// <summary>A billed window with its reconciled amount.</summary>
    public static PlanWindowAmount Billed(decimal amount)
        => new(amount, PlanWindowRefusal.None, null);

    /// <summary>A window that could not be reconciled.</summary>
    public static PlanWindowAmount Refused(PlanWindowRefusal reason)
    {
        // Allowing None here would create a value that came from Refused but reports IsRefused as
        // false and has no reason, so None is rejected.
        if (reason == PlanWindowRefusal.None)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                reason,
                "None is not a refusal.");
        }

        return new PlanWindowAmount(0m, reason, RentedPlanCopy.ReconciliationRefusal(reason));
    }

    /// <summary>The billed amount; false when the window is refused.</summary>
    public bool TryGetAmount(out decimal amount)
    {
        // Amount is already zero when the window is refused. The false return keeps callers from
        // reading that zero as a billed window.
        amount = IsRefused ? 0m : Amount;
        return !IsRefused;
    }
}
