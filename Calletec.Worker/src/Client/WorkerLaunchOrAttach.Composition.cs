/*
 * The app's constructor of WorkerLaunchOrAttach: the optional shipper ships a training set before
 * a run that goes to a rented card; the render road, run state and ask are accepted for the
 * callers that pass them and not read here.
 */
using Calletec.Core.Cloud;
using Calletec.Core.Licensing;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transfer;
using Calletec.Worker.Training;

namespace Calletec.Worker.Client;

public sealed partial class WorkerLaunchOrAttach
{
    public WorkerLaunchOrAttach(
        IWorkerHostOptionsSource options,
        IWorkerLauncher launcher,
        IJobJournal journal,
        IEntitlementGate gate,
        TimeSpan connectTimeout,
        TimeSpan advertisedProbeTimeout,
        ITrainingSetShipper? shipper,
        IRemoteExecutionChoiceStore? executionChoice,
        IRenderRoad? renderRoad,
        object? runState = null,
        object? runAsked = null)
        : this(options, launcher, journal, gate, connectTimeout, advertisedProbeTimeout)
    {
        if (shipper is null)
            return;
        _prepare = async (request, shipping, cancellationToken) =>
            request.Kind == TrainingJobKinds.Train
            && executionChoice?.Choice is RemoteExecutionChoice.OnARentedGpu
                ? await shipper.ShipAsync(request, shipping ?? new Progress<Infrastructure.Jobs.JobProgress>(), cancellationToken).ConfigureAwait(false)
                : request;
    }
}
