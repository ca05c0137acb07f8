/*
 * The rented-execution half of ServiceCollectionExtensions: Hostinger's object storage
 * credentials and run stores, the routing job API over the rented backends, and rented execution
 * with its costing and age-screened shipper. AddCalletecInfrastructure calls
 * AddHostingerRunStoreParts where those lines stood.
 */
using Calletec.Core.Licensing;
using Calletec.Core.Workers;
using Calletec.Core.Consent;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Licensing.Ed25519;
using Calletec.Core.Training;
using Calletec.Infrastructure.Cloud;
using System.Diagnostics.CodeAnalysis;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Measurement;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.Outputs;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Account;
using Calletec.Infrastructure.RunPod.Billing;
using Calletec.Infrastructure.RunPod.Observability;
using Calletec.Infrastructure.RunPod.Provision;
using Calletec.Infrastructure.Scenes;
using Calletec.Infrastructure.Transfer;
using Calletec.Infrastructure.Transport;
using Calletec.Runtime.Manifest;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Calletec.Infrastructure;

public static partial class ServiceCollectionExtensions
{
    static partial void AddHostingerRunStoreParts(IServiceCollection services)
    {
        // Hostinger's object storage credentials and run stores. First-wins
        // via TryAdd.
        services.TryAddSingleton<IHostingerObjectStorageCredentials, ProviderKeyHostingerObjectStorageCredentials>();
        services.TryAddSingleton<IHostingerRunStores, HostingerRunStores>();
    }

    /// <summary>
    /// Registers the rented backends, keyed per provider, and the routing
    /// <c>IJobApi</c> that sends a submit either to <c>LocalJobApi</c> or to
    /// the rented backend of the chosen provider.
    /// </summary>
    public static IServiceCollection AddCalletecRemoteJobApi(
        this IServiceCollection services,
        Func<IServiceProvider, string?, IJobApi> remoteForProvider)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(remoteForProvider);

        // LocalJobApi is registered by concrete type because the router's local path resolves it
        // by that type. TryAdd keeps one that is already registered.
        services.TryAddSingleton<LocalJobApi>();
        // One caller-supplied factory produces both backends, told apart by its second argument:
        // null for RunPod, "hostinger" for Hostinger. AddKeyedSingleton appends on every call, so
        // after a repeated call, a single keyed resolution returns the newest registration.
        services.AddKeyedSingleton<IJobApi>(
            "rented-runpod-backend",
            (sp, _) => remoteForProvider(sp, null));
        services.AddKeyedSingleton<IJobApi>(
            "rented-hostinger-backend",
            (sp, _) => remoteForProvider(sp, "hostinger"));
        // Routing compares ordinally and is case-sensitive. Only "hostinger" reaches the Hostinger
        // backend; null, "runpod", "Hostinger" or any other value goes to the RunPod backend.
        // Backends and LocalJobApi are reached through delegates, not at construction.
        // ownKeyRetired is fixed when the router is built. SignedInAccount looks up the session on
        // each call and yields null when no session service exists.
        services.AddSingleton<IJobApi>(sp => new ChoiceRoutedJobApi(
            sp.GetRequiredService<IRemoteExecutionChoiceStore>(),
            sp.GetRequiredService<IJobJournal>(),
            publicCalletec: () => sp.GetRequiredService<LocalJobApi>(),
            rented: provider => sp.GetRequiredKeyedService<IJobApi>(
                string.Equals(provider, "hostinger", StringComparison.Ordinal)
                    ? "rented-hostinger-backend"
                    : "rented-runpod-backend"),
            hardware: sp.GetService<IRenderRoad>(),
            stager: sp.GetService<ITrainingSetShipper>(),
            providerChoice: sp.GetService<ICloudGpuProviderChoiceStore>(),
            // Registered only by an own-API-keys-only build.
            ownKeyRetired: sp.GetService<OwnKeyRunPodRoadRetired>() is not null,
            contractFactory: () => sp.GetService<CalletecCloudJobApi>())
            { SignedInAccount = () => sp.GetService<ICalletecCloudSession>()?.AccountId });

        return services;
    }


    /// <summary>
    /// Composes rented execution: the RunPod key resolvers, the submission
    /// costing, the training-set shipper, the rented job API and the
    /// presented pass verifier.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="estimate">Each new run's own estimate, resolved per submit.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection AddCalletecRentedExecution(
        this IServiceCollection services,
        Func<IServiceProvider, Calletec.Infrastructure.Jobs.JobRequest, RentedRunEstimate> estimate)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(estimate);

        // The control-plane read key resolver and the keyed data-plane key
        // resolver, each reading the live key store per call.
        services.TryAddSingleton<Func<RunPodApiKey>>(sp =>
        {
            // The store is captured, not a key. This unkeyed resolver is the one the observability
            // client and the health gate pick up.
            IProviderKeyStore keys = sp.GetRequiredService<IProviderKeyStore>();
            return () => Calletec.Infrastructure.RunPod.ControlPlaneReadKey.Resolve(keys);
        });
        // The data-plane resolver reads the restricted key directly on each call. That is the same
        // read RentedDataFactory's clients use.
        services.TryAddKeyedSingleton<Func<RunPodApiKey>>(
            "runpod-data-plane-key",
            (sp, _) =>
            {
                IProviderKeyStore keys = sp.GetRequiredService<IProviderKeyStore>();
                return (Func<RunPodApiKey>)(() => keys.GetRunPod(ProviderKeyKind.Restricted));
            });

        // The hourly rate comes from RentedSubmissionRate.HighestPooledAsync over the stamped plan
        // source, the choice-aware GPU catalogue and the plan ledger. The balance comes from
        // ReadAvailableBalanceUsd. Both are evaluated per submit with that submit's cancellation
        // token.
        services.AddCalletecRemoteSubmissionCosting(
            estimate,
            hourlyRateUsd: (sp, token) => RentedSubmissionRate.HighestPooledAsync(
                sp.GetRequiredService<IEndpointProvisionPlanSource>(),
                sp.GetRequiredService<IGpuCatalogueFeed>(),
                sp.GetRequiredService<IRentedPlanLedger>(),
                token),
            availableBalanceUsd: ReadAvailableBalanceUsd);

        // The outer shipper is the age-screening wrapper around BuildTrainingSetShipper's result.
        // The screen, the disposal and the consent store are optional. The projects directory is
        // passed as a delegate, so the data-root record is read when the wrapper asks for it. If a
        // shipper is already registered, BuildTrainingSetShipper never runs.
        services.TryAddSingleton<ITrainingSetShipper>(sp =>
            new AgeScreenedTrainingSetShipper(
                BuildTrainingSetShipper(sp),
                sp.GetService<ITrainingSetAgeScreen>(),
                sp.GetService<IRefusedPhotographDisposal>(),
                sp.GetService<IPicturedConsentStore>(),
                AppProjectsDirectory(sp.GetRequiredService<IAppDataPaths>())));
        // BuildRentedExecutionJobApi serves as the per-provider factory. It requires
        // ITrainingSetShipper, so the shipper registration above has to exist before either
        // backend is resolved.
        AddCalletecRemoteJobApi(services, BuildRentedExecutionJobApi);

        // The pass verifier over the embedded key; first-wins so a test
        // registers its own.
        services.TryAddSingleton<IPresentedPassVerifier>(sp =>
            PresentedPassVerifier.WithEmbeddedKey(
                sp.GetService<IEd25519SignatureAlgorithm>()
                ?? new BouncyCastleEd25519SignatureAlgorithm()));

        return services;
    }


    /// <summary>
    /// Builds the rented <c>IJobApi</c> for one provider.
    /// </summary>
    /// <param name="sp">The service provider.</param>
    /// <param name="providerId">
    /// <c>null</c> for the RunPod backend, <c>hostinger</c> for the Hostinger one.
    /// </param>
    internal static RentedExecutionJobApi BuildRentedExecutionJobApi(
        IServiceProvider sp,
        string? providerId)
    {
        // The store, journal, cloud and clock are resolved once per backend. Only the key itself
        // is re-read on each use.
        IProviderKeyStore keys = sp.GetRequiredService<IProviderKeyStore>();
        IJobJournal journal = sp.GetRequiredService<IJobJournal>();
        // This is an exact ordinal match again: "hostinger" selects HostingerCloudProvider, and
        // any other value selects RunPodCloudProvider. The concrete types are used instead of the
        // choice-aware ICloudProvider, so a backend stays on one provider when the user's choice
        // changes.
        ICloudProvider cloud = string.Equals(providerId, "hostinger", StringComparison.Ordinal)
            ? sp.GetRequiredService<HostingerCloudProvider>()
            : sp.GetRequiredService<RunPodCloudProvider>();
        TimeProvider clock = sp.GetRequiredService<TimeProvider>();

        // Resolved per call, so a newly saved key is used at once.
        Func<RunPodApiKey> restricted = () => keys.GetRunPod(ProviderKeyKind.Restricted);

        ITrainingSetShipper shipper = sp.GetRequiredService<ITrainingSetShipper>();
        // These three stay null when unregistered, and the same values go to both the outer API
        // and each per-endpoint API.
        IRentedRunStores? stores = sp.GetService<IRentedRunStores>();
        IRenderSessionStore? sessions = sp.GetService<IRenderSessionStore>();
        IStandingStoreRecord? standing = sp.GetService<IStandingStoreRecord>();

        // One pacer and one paid-pass source are made per backend. The RentedExecutionJobApi and
        // every per-endpoint RemoteJobApi it creates all use these same instances.
        PollPacer pacer = new(clock);
        StoredPaidPassSource paidPass = new(
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<IPresentedPassVerifier>());
        // The guard follows the resolved provider's Id, not providerId. An Id equal to "hostinger"
        // gets HostingerJobSubmissionGuard, which holds the withdraw store. Any other Id gets
        // whatever IRunPodJobSubmissionGuard resolves to.
        IRunPodJobSubmissionGuard submissionGuard = string.Equals(cloud.Id, "hostinger", StringComparison.Ordinal)
            ? sp.GetRequiredService<HostingerJobSubmissionGuard>()
            : sp.GetRequiredService<IRunPodJobSubmissionGuard>();

        // The endpoint lambda builds a new RemoteJobApi each time it is called, with its own
        // RemoteJobLedger for that id over the shared journal. The entitlement gate and costing
        // source are resolved inside the lambda at that moment, so a missing registration surfaces
        // only when an endpoint API is first made. creditSource wraps the same fixed provider, so
        // balance reads follow this backend.
        return new RentedExecutionJobApi(
            cloud.EndpointLifecycle,
            endpointId => new Calletec.Infrastructure.Transport.RemoteJobApi(
                cloud.ExecutionFor(endpointId),
                new RemoteJobLedger(journal, endpointId, clock),
                sp.GetRequiredService<IEntitlementGate>(),
                submissionGuard,
                sp.GetRequiredService<IRemoteSubmissionCostingSource>(),
                clock,
                paidPass,
                pacer,
                sp.GetService<IWorkerCompatibilityGate>(),
                observability: sp.GetService<IEndpointObservability>(),
                metrics: sp.GetService<JobMetrics>(),
                restrictedKey: restricted,
                baseModels: sp.GetService<IBaseModelCatalogue>(),
                shipper: shipper,
                stores: stores,
                sessions: sessions,
                standing: standing,
                trustedClock: sp.GetService<Calletec.Core.Licensing.Clock.ITrustedClock>()),
            costingSource: sp.GetRequiredService<IRemoteSubmissionCostingSource>(),
            rentedChoice: sp.GetRequiredService<IRentedGpuChoiceStore>(),
            catalogue: sp.GetRequiredService<IGpuCatalogueFeed>(),
            dataCenters: sp.GetRequiredService<IDataCenterCatalogueFeed>(),
            runPlaceChoice: sp.GetRequiredService<IRunPlaceChoiceStore>(),
            journal: journal,
            paidPass: paidPass,
            clock: clock,
            observability: sp.GetService<IEndpointObservability>(),
            shipper: shipper,
            stores: stores,
            ownership: sp.GetService<IRentedRunStoreOwnership>(),
            baseModels: sp.GetService<IBaseModelCatalogue>(),
            sessions: sessions,
            standing: standing,
            // The balance read routed through the chosen provider.
            creditSource: new RentedCreditDepletionMonitor(cloud, clock),
            trustedClock: sp.GetService<Calletec.Core.Licensing.Clock.ITrustedClock>());
    }


    /// <summary>
    /// The account's available credit. A failed read becomes an
    /// <c>UncostedSubmissionException</c>, so nothing is submitted unpriced.
    /// </summary>
    /// <param name="services">The service provider.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    private static async ValueTask<decimal> ReadAvailableBalanceUsd(
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Any RunPodException counts as an unreadable balance. A HostingerException counts only
        // when IsBalanceUnavailable is set. Other Hostinger failures, cancellation and all other
        // exceptions pass through unchanged. The caught exception is kept as the inner exception.
        try
        {
            // The costing source is shared, so the read goes through the
            // chosen provider, whichever one it is.
            decimal balance = await services.GetRequiredService<ICloudProvider>()
                .GetAvailableBalanceUsdAsync(cancellationToken)
                .ConfigureAwait(false);
            return balance;
        }
        catch (RunPodException panic)
        {
            throw new UncostedSubmissionException(
                "Calletec could not read what this account holds, so it cannot check that the " +
                "run can be paid for before it starts. Nothing has been submitted.",
                panic);
        }
        catch (HostingerException panic) when (panic.IsBalanceUnavailable)
        {
            throw new UncostedSubmissionException(
                "Calletec could not read what this account holds, so it cannot check that the " +
                "run can be paid for before it starts. Nothing has been submitted.",
                panic);
        }
    }


    /// <summary>
    /// The inner training-set shipper: over a registered asset transport when
    /// there is one, otherwise over the rented run stores, or
    /// <c>TrainingSetShipper.Unavailable</c> when those are not registered.
    /// </summary>
    internal static Calletec.Infrastructure.Transfer.ITrainingSetShipper BuildTrainingSetShipper(IServiceProvider sp)
    {
        // Both shipper shapes use the shipments folder under the app data root.
        string shipmentRoot = Path.Combine(
            sp.GetRequiredService<IAppDataPaths>().Root, "shipments");

        // A registered IAssetTransport takes precedence, and the rented stores are then never
        // consulted.
        IAssetTransport? legacy = sp.GetService<IAssetTransport>();
        if (legacy is not null)
        {
            return new Calletec.Infrastructure.Transfer.TrainingSetShipper(
                legacy,
                shipmentRoot,
                sp.GetService<System.TimeProvider>());
        }

        IHostingerRunStores? runs = sp.GetService<IHostingerRunStores>();
        IRentedRunStores? stores = sp.GetService<IRentedRunStores>();
        // Each lookup runs only if the one before succeeded, so the placer is never resolved
        // without stores, and ownership is never resolved without a placer.
        IRentedStorePlacer? placer = stores is null ? null : sp.GetService<IRentedStorePlacer>();
        IRentedRunStoreOwnership? ownership = placer is null ? null : sp.GetService<IRentedRunStoreOwnership>();

        // Any missing link among stores, placer and ownership yields Unavailable. The Hostinger
        // run stores are optional and do not affect this choice.
        if (stores is null || placer is null || ownership is null)
        {
            return Calletec.Infrastructure.Transfer.TrainingSetShipper.Unavailable;
        }

        // The rented-store shipper. Sessions, standing record and Hostinger run stores stay null
        // when unregistered.
        return new Calletec.Infrastructure.Transfer.TrainingSetShipper(
            stores,
            placer,
            ownership,
            shipmentRoot,
            sp.GetService<TimeProvider>(),
            sessions: sp.GetService<IRenderSessionStore>(),
            standing: sp.GetService<IStandingStoreRecord>(),
            runs: runs);
    }
}
