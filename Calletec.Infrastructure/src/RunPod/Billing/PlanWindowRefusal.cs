namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// Why endpoint-bearing billing metadata could not be attributed to a plan's own place.
/// The two honest cases are kept apart and neither is a third outcome:
///
///   <c>UnattributableSpend</c>  — the page said, with reasons written down, that it carries endpoint
///                                 metadata but not filterable spend per endpoint, so "this plan spent
///                                 nothing" cannot follow from an empty page.
///   <c>None</c>                 — nothing naming this plan's endpoint was present against endpoint-bearing
///                                 metadata, which is an answer.
///
/// The rest are faults in using the API rather than in its answer.
/// </summary>
public enum PlanWindowRefusal
{
    /// <summary>
    /// None is zero, so an unset refusal reads as the answer that nothing named this plan's
    /// endpoint.
    /// </summary>
    None,
    /// <summary>
    /// Matches a plan committed without endpoint ids, the no-place path that
    /// IRentedPlanLedger.Commit describes.
    /// </summary>
    PlanHasNoEndpoints,
    PageCarriesNoMetadata,
    /// <summary>
    /// FilteredToAnotherEndpoint and PageCarriesNoMetadata are among the usage faults that the
    /// summary keeps apart from answers.
    /// </summary>
    FilteredToAnotherEndpoint,
    UnattributableSpend,
}
