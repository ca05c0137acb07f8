namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// The shared user-facing phrasing for a rented-run place that cannot resolve — the
/// headroom preflight routes its precondition on these strings, and the endpoint
/// provisioners' error messages carry them too.
/// </summary>
public static class RunPlaceCopy
{
    /// <summary>Actionable guidance for a named place with no data centre inside it.</summary>
    public const string TickAnotherPlace = "Tick another region, or Anywhere RunPod has a place, in Settings.";

    /// <summary>The named-place cause: RunPod lists nothing in the places the user ticked.</summary>
    public const string NoDataCenterInATickedRegion = "RunPod lists no data centre in a place you ticked, so no rented run can be placed. Tick another region, or Anywhere RunPod has a place, in Settings.";

    /// <summary>The genuinely-empty cause: RunPod listed no data centre at all.</summary>
    public const string NoDataCenterAnywhere = "RunPod lists no data centre right now, so no rented run can be placed.";

    /// <summary>The fact a refused preflight gate states about the data-centre listing.</summary>
    public const string PlacesUnreadFact = "The places RunPod has could not be read right now";

    /// <summary>The user-facing instruction a refused preflight gate gives when RunPod has no places.</summary>
    public const string PlacesUnreadLine = "The places RunPod has could not be read right now.";

    /// <summary>
    /// The string a provisioner enriches a <c>NoDataCenter</c> refusal (<c>EndpointProvisionOutcome</c>,
    /// <c>WorkOperationOutcome</c>) with: the same fact as <see cref="PlacesUnreadFact"/>, worded as the actionable
    /// run error a user sees when a job stays queued, with the same instruction the preflight gates give. Distinct
    /// from a deterministic gate code, so a transient unreadable-places outage is never surfaced as a structural
    /// dead end by the consumers that treat the gate codes as permanent.
    /// </summary>
    public const string PlacesUnread = PlacesUnreadFact + ", so no rented run can be placed. A later attempt may succeed.";
}
