/*
 * The words for why the automatic selection kept or set aside a photograph, the same sentences the
 * Validate page's "why not kept" chips carry.
 */
using Calletec.Core.Evaluation;

namespace DradeDor.Wizard.Steps;

/// <summary>Selection reasons in words.</summary>
public static class SelectionReasonText
{
    public static string For(SelectionDetail detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        return detail.Reason switch
        {
            SelectionReason.KeptForVariety => "Kept because it adds something the set lacked.",
            SelectionReason.KeptOnScore => "Kept for its score.",
            SelectionReason.SetAsideNearDuplicate => detail.DominatedBy is { Length: > 0 } better
                ? $"Nearly the same shot as {PathLeaf.Of(better)}, which scored higher."
                : "Nearly the same shot as one that scored higher.",
            SelectionReason.BelowMinimum => "Fails at least one hard gate, so it was never eligible.",
            SelectionReason.Unframed => "No face was measured, so it has no framing to place.",
            SelectionReason.PlacesFilled => "Its framing already had enough better-scoring photographs.",
            SelectionReason.LookFilled => "Its look already had its share of the set.",
            _ => detail.Reason.ToString(),
        };
    }
}
