/*
 * The submitting half of RemoteJobApi. A submission is told first (a declared kind that may leave
 * this computer, no batch of renders), then allowed (the licence gate, the paid pass, a worker
 * that can serve the kind), then its photographs or likeness are sent, and only then is the job
 * posted. A job that is not posted takes back what was sent for it.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Transport;

public sealed partial class RemoteJobApi
{
    private async Task<JobId> SubmitCoreAsync(JobRequest request, RentedCardSnapshot? chosenCard, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        JobSubmissionChokePoint.EnsureDeclared(request.Kind, _kinds);
        JobSubmissionChokePoint.EnsureMayLeaveThisComputer(request.Kind, _kinds);
        RefuseABatchOfRenders(request);

        var decision = _entitlementGate.EvaluateJob(request.Kind);
        _metrics?.RecordEntitlement(request.Kind, decision);
        if (!decision.IsAllowed)
            throw new EntitlementRefusedException(decision);
        var pass = PassToPresent(request.Kind);

        var compatibility = _workerCompatibilityGate.EvaluateSubmission(request.Kind);
        if (!compatibility.IsAllowed)
            throw new InvalidOperationException(compatibility.Message);

        var shipped = await _shipper.ShipAsync(request, null, cancellationToken).ConfigureAwait(false);
        try
        {
            return await SubmitShippedAsync(shipped, pass, chosenCard, cancellationToken).ConfigureAwait(false);
        }
        catch when (!ReferenceEquals(shipped, request))
        {
            await RemoveQuietlyAsync(shipped.Parameters).ConfigureAwait(false);
            throw;
        }
    }
}
