/*
 * The age screen of AddCalletecWorkerRunners: the backend's age estimator and the TrainingAgeScreen
 * over it and the attestation store, which is also the ITrainingSetAgeScreen a shipment and a
 * Calletec Cloud training start ask.
 */
using Calletec.Core.Consent;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Transfer;
using Calletec.Runtime;
using Calletec.Worker.Safeguards;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Worker;

public static partial class WorkerRunnerServiceCollectionExtensions
{
    private static void AddAgeScreen(IServiceCollection services)
    {
        services.TryAddSingleton<IPhotoAgeEstimator>(sp => new BackendPhotoAgeEstimator(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<IPythonRuntime>(),
            () => sp.GetRequiredService<PipelineOptions>()));
        services.TryAddSingleton(sp => new TrainingAgeScreen(
            sp.GetRequiredService<IPhotoAgeEstimator>(),
            sp.GetService<IAgeAttestationStore>()));
        services.TryAddSingleton<ITrainingSetAgeScreen>(sp => sp.GetRequiredService<TrainingAgeScreen>());
    }
}
