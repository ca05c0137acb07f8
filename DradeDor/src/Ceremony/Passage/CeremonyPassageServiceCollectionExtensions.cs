/*
 * Wires the attestation passage into the dependency container with one call. Because dependencies
 * go through TryAdd, a host can substitute any of them by registering it before calling this.
 */
using Calletec.Worker.Client;
using DradeDor.Wizard;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradeDor.Ceremony.Passage;

public static class CeremonyPassageServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecCeremonyPassage(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // GetService yields null for an unregistered store, so the likeness is still constructed;
        // its lifecycle is a new draft after Attest.
        services.TryAddSingleton<ICeremonyLikeness>(sp => new CeremonyLikeness(
            Calletec.Core.Lifecycle.LikenessLifecycle.NewDraft().Attest().Lifecycle,
            sp.GetService<DradeDor.Likeness.ILikenessIdentityStore>(),
            sp.GetService<DradeDor.Likeness.ILikenessCeremonyStore>()));
        services.TryAddSingleton<IWorkerLaunchOrAttach, WorkerLaunchOrAttach>();
        services.TryAddSingleton<ITurboPrefetch, NoOpTurboPrefetch>();
        services.TryAddTransient<PassageViewModel>();
        services.TryAddTransient<CrownSurfaceViewModel>();
        services.TryAddTransient<CeremonyPassageHostViewModel>();
        services.TryAddSingleton<IPassageRecordStore, FilePassageRecordStore>();

        // Plain Add lets this step sit beside other IMainWizardStep registrations; calling this
        // method twice adds PassageStep twice.
        services.AddTransient<IMainWizardStep, PassageStep>();

        return services;
    }
}
