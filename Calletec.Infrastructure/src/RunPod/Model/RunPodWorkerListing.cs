namespace Calletec.Infrastructure.RunPod.Model;

// The worker listing: per-state counts plus the worker for each active one.
// EndpointVersion is the endpoint monotonic version number, which advances on any configuration
// change (including an in-place edit of the active build), not only on a release.
public sealed record RunPodWorkerListing(
    int? EndpointVersion,
    RunPodWorkerSummary Summary,
    IReadOnlyList<RunPodWorker> Workers);
