namespace DradeDor.Update;

/// <summary>
/// What the verification rule decides about one manifest.
///
/// Acceptance and DeltasVouched are separate answers: accepting the full release does not mean its
/// deltas are safe, and conflating them is how a caller ends up trusting a delta it never proved.
/// </summary>
internal readonly record struct ReleaseIndexDecision(UpdateRefusal? Refusal, string? Detail = null, bool DeltasVouched = false)
{
    /// <summary>True when the update may proceed.</summary>
    public bool Accepted => Refusal is null;
}
