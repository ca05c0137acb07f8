using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>The health gate's answer for one endpoint before a submission.</summary>
/// <param name="EndpointId">The endpoint judged.</param>
/// <param name="Passed">True when a submission may go ahead.</param>
/// <param name="WarmUp">True when workers were asked to start because none was ready.</param>
/// <param name="Listing">The workers read while judging; null when none were read.</param>
/// <param name="Reason">Why the gate answered as it did, for the log.</param>
public sealed record EndpointHealthGateResult(
    string EndpointId,
    bool Passed,
    bool WarmUp,
    RunPodWorkerListing? Listing,
    string? Reason = null);
