/*
 * Builds the app's service graph for local and rented GPU work. AddCalletecInfrastructure
 * registers the stores, catalogues, both cloud providers and the job services, mostly through
 * TryAdd, so a registration made earlier by a caller stands. AddCalletecRentedExecution then adds
 * key resolvers, plan-backed costing, the age-screened shipper and the provider-routed job API on
 * top of that. Nearly every registration is a factory, so nothing is built until it is first
 * resolved, and a factory may name a service registered later in the same pass. Keys and tokens
 * are read through delegates that consult the store on each call instead of holding a key.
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
using Calletec.Infrastructure.Licensing;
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

/// <summary>
/// Holds only registration extensions and two internal builders. It keeps no state of its own, so
/// every choice it makes lives in the service collection it is handed.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registration order inside this method does not limit dependency order. RunPodCloudProvider's
    /// factory asks for IRentedEndpointLifecycle and IRunPodAccountApi, which are registered
    /// further down, and that works because factories run only at resolution. Almost every step
    /// uses TryAdd, and the hosted refresher is guarded by hand, so a repeated call leaves those
    /// registrations as they were.
    /// </summary>
    public static IServiceCollection AddCalletecInfrastructure(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The one ordinary clock. First-wins via TryAdd, so a host or a test
        // that registered a clock before this call keeps its own.
        services.TryAddSingleton(TimeProvider.System);
        // Many factories below read this Root, and they read it when their own service is first
        // resolved, not when it is registered.
        services.TryAddSingleton<IAppDataPaths, AppDataPaths>();
        services.TryAddSingleton<IPicturedConsentStore, FilePicturedConsentStore>();
        services.TryAddSingleton<IAgeAttestationStore, FileAgeAttestationStore>();
        // The journal is opened through OpenInBackground only when IJobJournal is first resolved.
        // Run-store ownership, the standing store switch, the routing job API and every rented
        // backend share this one instance.
        services.TryAddSingleton<IJobJournal>(provider =>
            SqliteJobJournal.OpenInBackground(provider.GetRequiredService<IAppDataPaths>()));

        // The platform secret protector. First-wins via TryAdd, a host or a
        // test that registered its own protector keeps it.
        services.TryAddSingleton<ISecretProtector>(_ => PlatformSecretProtector.Create());
        // The provider connection record store every cloud provider reads its
        // keys through. First-wins via TryAdd.
        services.TryAddSingleton<IProviderKeyStore, ProtectedProviderKeyStore>();
        // The Hostinger OAuth2 token store and client registration store.
        // First-wins via TryAdd.
        services.TryAddSingleton<IHostingerOAuthTokenStore, ProtectedHostingerOAuthTokenStore>();
        services.TryAddSingleton<HostingerOAuthClientRegistrationStore>();
        // The Hostinger withdraw notice's backing store and its refresher.
        // The refresher's hosted service is added only once, however often
        // this method runs.
        services.TryAddSingleton<IHostingerRemoteWithdrawStore, RemoteHostingerWithdrawStore>();
        // Storing the factory as a delegate gives one MethodInfo to compare with the factories
        // already in the collection. AddSingleton always appends, so without this test a second
        // call would register and start a second refresher.
        Func<IServiceProvider, IHostedService> withdrawRefresh = HostingerRemoteWithdrawRefresher.WhenSelectable;
        // The match is on the factory method, not on a type, because the refresher is registered
        // by factory. A descriptor added by type or by instance has a null ImplementationFactory
        // and never matches.
        if (!services.Any(d => d.ServiceType == typeof(IHostedService) &&
                               d.ImplementationFactory?.Method == withdrawRefresh.Method))
        {
            services.AddSingleton<IHostedService>(withdrawRefresh);
        }
        // The chosen cloud GPU provider. First-wins via TryAdd, a test's own
        // registration is kept.
        services.TryAddSingleton<ICloudGpuProviderChoiceStore>(sp => new JsonCloudGpuProviderChoiceStore(
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetRequiredService<IHostingerOAuthTokenStore>(),
            sp.GetService<IHostingerRemoteWithdrawStore>(),
            sp.GetService<IHostingerCredentialStore>()));
        // The browser seam the loopback OAuth flow uses, and the flow itself.
        // First-wins via TryAdd, a test's own registrations are kept.
        services.TryAddSingleton<IHostingerOAuthBrowser, LoopbackHostingerOAuthBrowser>();
        // The flow depends on the browser seam registered on the previous line, so replacing that
        // seam in a test changes how the flow opens the browser.
        services.TryAddSingleton<IHostingerOAuthFlow, HostingerOAuthFlow>();
        // The operator's storage, rented GPU and run place choices.
        // First-wins via TryAdd, a test's own registration is kept.
        services.TryAddSingleton<ICloudStorageChoiceStore, JsonCloudStorageChoiceStore>();
        services.TryAddSingleton<IRentedGpuChoiceStore, JsonRentedGpuChoiceStore>();
        services.TryAddSingleton<IRunPlaceChoiceStore, JsonRunPlaceChoiceStore>();
        // Where a new run's work executes. A test's own registration is kept.
        services.TryAddSingleton<IRemoteExecutionChoiceStore, JsonRemoteExecutionChoiceStore>();
        // The default costing source, replaced by
        // AddCalletecRemoteSubmissionCosting. A test's own registration is kept.
        services.TryAddSingleton<IRemoteSubmissionCostingSource, UncostedSubmissionCostingSource>();

        // The RunPod catalogues and their choice-aware facades, which pick
        // between the RunPod and Hostinger catalogues per call.
        services.TryAddSingleton(sp => new GpuCatalogueFeed(
            sp.GetRequiredService<IProviderKeyStore>(),
            sp.GetRequiredService<TimeProvider>(),
            key => new RunPodControlClient(() => key)));
        // GpuCatalogueFeed also stays registered under its own type, so RunPodCloudProvider
        // receives the RunPod list directly. Code that asks for the interface gets the facade,
        // which can also reach HostingerGpuCatalogueFeed from AddCalletecHostingerInfrastructure.
        services.TryAddSingleton<IGpuCatalogueFeed>(sp => new ChoiceAwareGpuCatalogueFeed(
            sp.GetRequiredService<ICloudGpuProviderChoiceStore>(),
            sp.GetRequiredService<GpuCatalogueFeed>(),
            sp.GetRequiredService<HostingerGpuCatalogueFeed>()));
        // This follows the GPU feed's pattern. The feed obtains keys from IProviderKeyStore and
        // builds a RunPodControlClient from the key it is handed, and that client's key delegate
        // returns the captured key.
        services.TryAddSingleton(sp => new DataCenterCatalogueFeed(
            sp.GetRequiredService<IProviderKeyStore>(),
            sp.GetRequiredService<TimeProvider>(),
            key => new RunPodControlClient(() => key)));
        services.TryAddSingleton<IDataCenterCatalogueFeed>(sp => new ChoiceAwareDataCenterCatalogueFeed(
            sp.GetRequiredService<ICloudGpuProviderChoiceStore>(),
            sp.GetRequiredService<DataCenterCatalogueFeed>(),
            sp.GetRequiredService<HostingerDataCenterCatalogueFeed>()));
        services.TryAddSingleton<IEndpointProvisionerResolver, EndpointProvisionerResolver>();
        // The factory only wraps a key-to-client function and reads no key itself; whoever calls
        // it supplies the key.
        services.TryAddSingleton(_ => new ProvisioningControlFactory(key => new RunPodControlClient(() => key)));
        // Every data-plane call resolves the live key again, so a key saved
        // while a run is in flight takes effect at once.
        services.TryAddSingleton(sp =>
        {
            // The store is captured rather than a key, so GetRunPod(Restricted) runs each time a
            // data client asks for its key.
            IProviderKeyStore keys = sp.GetRequiredService<IProviderKeyStore>();
            // RentedDataFactory is called as a function of an endpoint id, as the next
            // registration shows. Each call builds a fresh RunPodDataClient for that endpoint.
            return new RentedDataFactory(endpointId => new RunPodDataClient(
                endpointId,
                () => keys.GetRunPod(ProviderKeyKind.Restricted)));
        });
        // The execution plane sits on top of the data factory. Asking for endpoint "ep-1" calls
        // data("ep-1") and wraps the result in a RunPodCloudExecutionPlane. Neither factory keeps
        // the planes or clients it makes.
        services.TryAddSingleton<CloudExecutionPlaneFactory>(sp =>
        {
            RentedDataFactory data = sp.GetRequiredService<RentedDataFactory>();
            return new CloudExecutionPlaneFactory(endpointId => new RunPodCloudExecutionPlane(data(endpointId)));
        });
        // The RunPod account handle. First-wins via TryAdd.
        services.TryAddSingleton(sp => new RunPodCloudProvider(
            sp.GetRequiredService<IProviderKeyStore>(),
            sp.GetRequiredService<GpuCatalogueFeed>(),
            sp.GetRequiredService<DataCenterCatalogueFeed>(),
            sp.GetRequiredService<CloudExecutionPlaneFactory>(),
            sp.GetRequiredService<IRentedEndpointLifecycle>(),
            sp.GetRequiredService<Calletec.Infrastructure.RunPod.Account.IRunPodAccountApi>()));
        // Registered here so that HostingerCloudProvider and the Hostinger catalogue feeds
        // required by the facades exist whenever this method has run. That method uses TryAdd
        // throughout, so a later call through UseHostingerCloudProvider adds nothing.
        AddCalletecHostingerInfrastructure(services);
        // Callers of ICloudProvider get the facade. Both concrete providers stay resolvable by
        // their own types, which BuildRentedExecutionJobApi uses to tie each backend to one
        // provider.
        services.TryAddSingleton<ICloudProvider>(sp => new ChoiceAwareCloudProvider(
            sp.GetRequiredService<ICloudGpuProviderChoiceStore>(),
            sp.GetRequiredService<RunPodCloudProvider>(),
            sp.GetRequiredService<HostingerCloudProvider>()));

        // The environment-first plan source, wrapped by the stamped source.
        services.TryAddSingleton<EnvironmentEndpointProvisionPlanSource>();
        // The environment source is reached only through this wrapper, which also receives the
        // rented GPU choice store, so callers of the interface never get the bare environment
        // source.
        services.TryAddSingleton<IEndpointProvisionPlanSource>(sp =>
            new StampedEndpointProvisionPlanSource(
                sp.GetRequiredService<EnvironmentEndpointProvisionPlanSource>(),
                sp.GetRequiredService<IRentedGpuChoiceStore>()));
        // The run-store owner. The install identity is read or minted on
        // first use, never at registration time. A test's own registration
        // is kept.
        services.TryAddSingleton<IRentedRunStores>(sp =>
        {
            // Root is read once, when IRentedRunStores is first resolved. The lambda captures that
            // string, so every later ReadOrMint call works against the same root.
            string appRoot = sp.GetRequiredService<IAppDataPaths>().Root;
            return new RentedRunStores(
                sp.GetRequiredService<IProviderKeyStore>(),
                install: () => RentedStoreInstall.ReadOrMint(appRoot));
        });
        // Hostinger's object storage credentials and run stores. First-wins
        // via TryAdd.
        services.TryAddSingleton<IHostingerObjectStorageCredentials, ProviderKeyHostingerObjectStorageCredentials>();
        services.TryAddSingleton<IHostingerRunStores, HostingerRunStores>();
        // Ownership receives the raw root string, not IAppDataPaths, along with the shared journal
        // and clock.
        services.TryAddSingleton<IRentedRunStoreOwnership>(sp => new RentedRunStoreOwnership(
            sp.GetRequiredService<IAppDataPaths>().Root,
            sp.GetRequiredService<IJobJournal>(),
            sp.GetRequiredService<TimeProvider>()));
        services.TryAddSingleton<IRenderSessionSettingsStore, JsonRenderSessionSettingsStore>();
        // The session store takes the settings store registered just above, so swapping the
        // settings store in a test changes what this store reads.
        services.TryAddSingleton<IRenderSessionStore>(sp => new JsonRenderSessionStore(
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetRequiredService<IRenderSessionSettingsStore>(),
            sp.GetRequiredService<TimeProvider>()));
        // The standing store record. First-wins via TryAdd, a test's own
        // registration is kept.
        services.TryAddSingleton<IStandingStoreRecord>(sp =>
            new JsonStandingStoreRecord(sp.GetRequiredService<IAppDataPaths>()));
        // The profile file sits under the app data paths.
        services.TryAddSingleton<IOutputMarkProfile>(
            sp => new JsonOutputMarkProfile(sp.GetRequiredService<IAppDataPaths>()));
        // The S3 API presence, backed by the host probe. First-wins via TryAdd.
        services.TryAddSingleton<S3ApiHostProbe>();
        // The presence check wraps only the host probe and takes no provider choice directly.
        services.TryAddSingleton<IS3ApiPresence>(
            sp => new ChoiceAwareS3ApiPresence(sp.GetRequiredService<S3ApiHostProbe>()));
        // The rented store placer. First-wins via TryAdd, a test's own
        // registration is kept.
        services.TryAddSingleton<IRentedStorePlacer>(sp => new RentedStorePlacer(
            sp.GetRequiredService<IRentedGpuChoiceStore>(),
            sp.GetRequiredService<IGpuCatalogueFeed>(),
            sp.GetRequiredService<IDataCenterCatalogueFeed>(),
            sp.GetRequiredService<IRunPlaceChoiceStore>(),
            sp.GetRequiredService<IS3ApiPresence>()));
        // The standing store switch. First-wins via TryAdd.
        services.TryAddSingleton<StandingStoreSwitch>(sp => new StandingStoreSwitch(
            sp.GetRequiredService<IStandingStoreRecord>(),
            sp.GetRequiredService<IRentedRunStores>(),
            sp.GetRequiredService<IRentedStorePlacer>(),
            sp.GetRequiredService<IRentedRunStoreOwnership>(),
            sp.GetRequiredService<IBaseModelCatalogue>(),
            sp.GetRequiredService<IJobJournal>(),
            sp.GetRequiredService<TimeProvider>()));

        // The selectable base-model list.
        services.AddCalletecBaseModel();

        // The rented endpoint lifecycle. First-wins via TryAdd, a test's own
        // registration is kept.
        services.TryAddSingleton<IRentedEndpointLifecycle>(sp => new RentedEndpointLifecycle(
            sp.GetRequiredService<IEndpointProvisionerResolver>(),
            sp.GetRequiredService<IProviderKeyStore>(),
            sp.GetRequiredService<IDataCenterCatalogueFeed>(),
            sp.GetRequiredService<IRunPlaceChoiceStore>(),
            sp.GetRequiredService<ProvisioningControlFactory>(),
            sp.GetRequiredService<RentedDataFactory>(),
            sp.GetRequiredService<IEndpointProvisionPlanSource>(),
            sp.GetRequiredService<IBaseModelCatalogue>(),
            sp.GetService<RuntimeManifest>(),
            stores: sp.GetService<IRentedRunStores>(),
            renderSettings: sp.GetService<IRenderSessionSettingsStore>()));

        // The account hourly cap and the RunPod billing client.
        services.TryAddSingleton(AccountHourlyCap.Default);
        // The billing client is built once, at first resolution, but its key is fetched anew on
        // every call through the resolver.
        services.TryAddSingleton<IRunPodBillingApi>(sp =>
        {
            // The restricted grant first, the full control-plane key second.
            IProviderKeyStore keys = sp.GetRequiredService<IProviderKeyStore>();
            // Wrapping Resolve in a delegate defers the key read to each billing call, so a key
            // saved after startup is used without rebuilding the client.
            Func<RunPodApiKey> keyResolver =
                () => Calletec.Infrastructure.RunPod.ControlPlaneReadKey.Resolve(keys);

            // An HttpClient registered under the key "runpod-billing-http" goes to the client.
            // With none registered, the constructor that takes only the key resolver is used.
            HttpClient? http = sp.GetKeyedService<HttpClient>("runpod-billing-http");
            return http is null
                ? new RunPodBillingClient(keyResolver)
                : new RunPodBillingClient(http, keyResolver);
        });
        // The RunPod account facts client.
        services.TryAddSingleton<IRunPodAccountApi>(sp =>
        {
            // The account client resolves its key through AccountReadKey on each call. This is the
            // IRunPodAccountApi that RunPodCloudProvider's factory requires.
            IProviderKeyStore keys = sp.GetRequiredService<IProviderKeyStore>();
            return new RunPodAccountClient(
                () => Calletec.Infrastructure.RunPod.Account.AccountReadKey.Resolve(keys));
        });

        // The rented-credit ledger.
        services.TryAddSingleton<IRentedPlanLedger, RentedPlanLedger>();
        // The rendered-frame store.
        services.TryAddSingleton<JsonLinesRenderedFrameStore>();
        // The produced-output store.
        services.TryAddSingleton<JsonLinesProducedOutputStore>();
        // The render-cost observation store.
        services.TryAddSingleton<JsonLinesRenderCostStore>();
        // The job runner registry.
        services.AddCalletecJobRunnerRegistry();
        // JobMetrics is registered by its concrete type. The rented backends resolve it as
        // optional and pass null when it is absent.
        services.TryAddSingleton<JobMetrics>();

        services.TryAddSingleton<IJobService, JobService>();
        // The worker compatibility gate.
        services.TryAddSingleton<ObservedWorkerCompatibilityGate>();
        // The interface forwards to the concrete singleton, so code asking for either type shares
        // one gate. A type registration here would create a second, separate gate.
        services.TryAddSingleton<IWorkerCompatibilityGate>(
            sp => sp.GetRequiredService<ObservedWorkerCompatibilityGate>());

        // The local job API. First-wins, so a test's own registration stands.
        services.TryAddSingleton<Calletec.Infrastructure.Transport.IJobApi, LocalJobApi>();
        // All four inputs are optional, because GetService returns null for any that has no
        // registration. The unkeyed key resolver and the "runpod-data-plane-key" resolver come
        // from AddCalletecRentedExecution, so when only this method has run, both are null.
        services.TryAddSingleton<IEndpointObservability>(
            sp => new EndpointObservabilityClient(
                sp.GetService<IRunPodDataApi>(),
                sp.GetService<IRunPodControlApi>(),
                controlHttp: null,
                key: sp.GetService<Func<RunPodApiKey>>()!,
                dataKey: sp.GetKeyedService<Func<RunPodApiKey>>("runpod-data-plane-key")));
        // The endpoint health gate, falling back to a control client keyed
        // from the environment when none is registered.
        services.TryAddSingleton<IRunPodEndpointHealthGate>(sp => new RunPodEndpointHealthGate(
            sp.GetRequiredService<IEndpointObservability>(),
            sp.GetService<IRunPodControlApi?>() ?? new RunPodControlClient(
                sp.GetService<Func<RunPodApiKey>?>() ?? (() => RunPodApiKey.FromEnvironment("RUNPOD_API_KEY")))));
        // The paid-run submission guard.
        services.TryAddSingleton<IRunPodJobSubmissionGuard, RunPodJobSubmissionGuard>();
        // Process running and the per-job process registry.
        services.TryAddSingleton<IProcessRunner, ProcessRunner>();
        services.TryAddSingleton<IJobProcessRegistry, JobProcessRegistry>();
        // The uv runner the managed Python runtime provisions its environments with.
        services.TryAddSingleton<Calletec.Runtime.Provisioning.IUvRunner, Calletec.Infrastructure.Runtime.ProcessUvRunner>();
        // Returns the same collection, so calls can be chained.
        return services;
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
        // refusesTheOwnKeyRoad is fixed when the router is built. SignedInAccount looks up the session on
        // each call and yields null when no session service exists.
        services.AddSingleton<IJobApi>(sp => new ChoiceRoutedJobApi(
            sp.GetRequiredService<IRemoteExecutionChoiceStore>(),
            sp.GetRequiredService<IJobJournal>(),
            local: () => sp.GetRequiredService<LocalJobApi>(),
            rentedForProvider: provider => sp.GetRequiredKeyedService<IJobApi>(
                string.Equals(provider, "hostinger", StringComparison.Ordinal)
                    ? "rented-hostinger-backend"
                    : "rented-runpod-backend"),
            renderRoad: sp.GetService<IRenderRoad>(),
            shipper: sp.GetService<ITrainingSetShipper>(),
            providerChoice: sp.GetService<ICloudGpuProviderChoiceStore>(),
            // Registered only by an own-API-keys-only build.
            refusesTheOwnKeyRoad: sp.GetService<OwnKeyRunPodRoadRetired>() is not null,
            calletecCloud: () => sp.GetService<CalletecCloudJobApi>()!)
            { SignedInAccount = () => sp.GetService<ICalletecCloudSession>()?.AccountId });

        return services;
    }


    /// <summary>
    /// Registers the plan-backed <c>IRemoteSubmissionCostingSource</c>,
    /// replacing the uncosted default <c>AddCalletecInfrastructure</c>
    /// registers. Each value is resolved per submit.
    /// </summary>
    public static IServiceCollection AddCalletecRemoteSubmissionCosting(
        this IServiceCollection services,
        Func<IServiceProvider, Calletec.Infrastructure.Jobs.JobRequest, RentedRunEstimate> estimate,
        Func<IServiceProvider, CancellationToken, ValueTask<decimal>> hourlyRateUsd,
        Func<IServiceProvider, CancellationToken, ValueTask<decimal>> availableBalanceUsd,
        int targetMaxWorkers = 1)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(estimate);
        ArgumentNullException.ThrowIfNull(hourlyRateUsd);
        ArgumentNullException.ThrowIfNull(availableBalanceUsd);

        // AddSingleton appends after the UncostedSubmissionCostingSource default, and the last
        // registration is the one a single resolution returns. Each delegate closes over the root
        // provider and is called per request or token, so estimate, rate and balance are fetched
        // fresh for each submit. targetMaxWorkers passes through unchanged and defaults to 1.
        services.AddSingleton<IRemoteSubmissionCostingSource>(sp =>
            new PlanBackedSubmissionCostingSource(
                request => estimate(sp, request),
                token => hourlyRateUsd(sp, token),
                token => availableBalanceUsd(sp, token),
                targetMaxWorkers));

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
                models: sp.GetService<IBaseModelCatalogue>(),
                shipper: shipper,
                stores: stores,
                sessions: sessions,
                standing: standing,
                trustedClock: sp.GetService<Calletec.Core.Licensing.Clock.ITrustedClock>()),
            costing: sp.GetRequiredService<IRemoteSubmissionCostingSource>(),
            rentedGpu: sp.GetRequiredService<IRentedGpuChoiceStore>(),
            catalogue: sp.GetRequiredService<IGpuCatalogueFeed>(),
            dataCentres: sp.GetRequiredService<IDataCenterCatalogueFeed>(),
            places: sp.GetRequiredService<IRunPlaceChoiceStore>(),
            journal: journal,
            paidPass: paidPass,
            clock: clock,
            observability: sp.GetService<IEndpointObservability>(),
            shipper: shipper,
            stores: stores,
            ownership: sp.GetService<IRentedRunStoreOwnership>(),
            models: sp.GetService<IBaseModelCatalogue>(),
            sessions: sessions,
            standing: standing,
            // The balance read routed through the chosen provider.
            creditMonitor: new RentedCreditDepletionMonitor(cloud, clock),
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
            return await services.GetRequiredService<ICloudProvider>()
                .GetAvailableBalanceUsdAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RunPodException ex)
        {
            throw new UncostedSubmissionException(
                "Calletec could not read what this account holds, so it cannot check that the " +
                "run can be paid for before it starts. Nothing has been submitted.",
                ex);
        }
        catch (HostingerException ex) when (ex.IsBalanceUnavailable)
        {
            throw new UncostedSubmissionException(
                "Calletec could not read what this account holds, so it cannot check that the " +
                "run can be paid for before it starts. Nothing has been submitted.",
                ex);
        }
    }


    /// <summary>
    /// Registers the Hostinger provider: its credential store, VPS, SSH and
    /// account clients, runner bootstrap, teardown, endpoint lifecycle,
    /// catalogues and the <c>HostingerCloudProvider</c> itself.
    /// </summary>
    public static IServiceCollection AddCalletecHostingerInfrastructure(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The credential store needs the OAuth token store, the data paths and the secret
        // protector, which AddCalletecInfrastructure registers. If this method is used without
        // them, resolving the store throws from GetRequiredService.
        services.TryAddSingleton<IHostingerCredentialStore>(sp => new OAuthBridgedHostingerCredentialStore(
            sp.GetRequiredService<IHostingerOAuthTokenStore>(),
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetRequiredService<ISecretProtector>()));

        services.TryAddSingleton<IHostingerVmRegistry, EnvironmentHostingerVmRegistry>();

        services.TryAddSingleton<HostingerRunnerRegistry>();
        // Registered by concrete type with an optional withdraw store. BuildRentedExecutionJobApi
        // picks it for a backend whose provider Id is "hostinger".
        services.TryAddSingleton<HostingerJobSubmissionGuard>(sp =>
            new HostingerJobSubmissionGuard(
                sp.GetService<IHostingerRemoteWithdrawStore>()));
        // The API token is fetched from the credential store each time the client calls the
        // delegate, so a token saved later is used without rebuilding the client. timeout is
        // passed as null.
        services.TryAddSingleton<IHostingerVpsApi>(sp =>
        {
            IHostingerCredentialStore credentials = sp.GetRequiredService<IHostingerCredentialStore>();
            return new HostingerVpsClient(
                () => credentials.GetApiToken(),
                timeout: null);
        });
        // The SSH private key PEM is read per use in the same way, never captured at registration.
        services.TryAddSingleton<IHostingerSshExecutor>(sp =>
        {
            IHostingerCredentialStore credentials = sp.GetRequiredService<IHostingerCredentialStore>();
            return new HostingerSshExecutor(
                () => credentials.GetSshPrivateKeyPem());
        });
        // The bootstrap combines the VPS client, the SSH executor and its own PEM delegate over
        // the same credential store.
        services.TryAddSingleton<HostingerRunnerBootstrap>(sp =>
        {
            IHostingerCredentialStore credentials = sp.GetRequiredService<IHostingerCredentialStore>();
            return new HostingerRunnerBootstrap(
                sp.GetRequiredService<IHostingerVpsApi>(),
                sp.GetRequiredService<IHostingerSshExecutor>(),
                sshPrivateKeyPem: () => credentials.GetSshPrivateKeyPem());
        });

        services.TryAddSingleton<HostingerTeardown>();
        // The withdraw store and time provider are optional here. The idle timeout is
        // HostingerLimits.DefaultIdleTimeout.
        services.TryAddSingleton<HostingerEndpointLifecycle>(sp => new HostingerEndpointLifecycle(
            sp.GetRequiredService<IHostingerCredentialStore>(),
            sp.GetRequiredService<IHostingerVpsApi>(),
            sp.GetRequiredService<HostingerRunnerBootstrap>(),
            sp.GetRequiredService<HostingerTeardown>(),
            sp.GetRequiredService<IHostingerVmRegistry>(),
            sp.GetRequiredService<HostingerRunnerRegistry>(),
            remoteWithdraw: sp.GetService<IHostingerRemoteWithdrawStore>(),
            idleTimeout: HostingerLimits.DefaultIdleTimeout,
            timeProvider: sp.GetService<TimeProvider>()));

        // The Hostinger catalogues, read by the choice-aware facades in
        // AddCalletecInfrastructure when this provider is chosen.
        services.TryAddSingleton<HostingerGpuCatalogueFeed>();
        services.TryAddSingleton<HostingerDataCenterCatalogueFeed>();

        // Like the VPS client, the account client reads the API token per call and gets a null
        // timeout.
        services.TryAddSingleton<IHostingerAccountApi>(sp =>
        {
            IHostingerCredentialStore credentials = sp.GetRequiredService<IHostingerCredentialStore>();
            return new HostingerAccountClient(() => credentials.GetApiToken(), timeout: null);
        });

        // The provider receives the same runner registry and lifecycle singletons registered
        // above, so it and the lifecycle work on one shared registry.
        services.TryAddSingleton<HostingerCloudProvider>(sp => new HostingerCloudProvider(
            sp.GetRequiredService<IHostingerCredentialStore>(),
            sp.GetRequiredService<HostingerGpuCatalogueFeed>(),
            sp.GetRequiredService<HostingerDataCenterCatalogueFeed>(),
            sp.GetRequiredService<HostingerRunnerRegistry>(),
            sp.GetRequiredService<HostingerEndpointLifecycle>(),
            sp.GetRequiredService<IHostingerAccountApi>(),
            sp.GetService<IHostingerRemoteWithdrawStore>()));
        return services;
    }


    /// <summary>
    /// Registers the Hostinger provider; the same as
    /// <c>AddCalletecHostingerInfrastructure</c>.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection UseHostingerCloudProvider(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // This simply forwards, and every registration there uses TryAdd, so calling both methods
        // is harmless.
        return services.AddCalletecHostingerInfrastructure();
    }


    /// <summary>
    /// The projects directory under the configured data root, or <c>null</c>
    /// when no data root is recorded or it cannot be read.
    /// </summary>
    internal static Func<string?> AppProjectsDirectory(IAppDataPaths paths)
    {
        // A delegate is returned, so the record is re-read on every call and a data root changed
        // later is picked up. For example, a record whose Root is "data", with a current directory
        // of C:\app, gives C:\app\data\projects, because GetFullPath resolves relative roots
        // against the current directory.
        return () =>
        {
            try
            {
                DataRootRecord? record = DataRootRecord.Read(paths.Root);
                // A missing record, or a Root that is empty or whitespace, yields null instead of
                // a path.
                return record is not null && !string.IsNullOrWhiteSpace(record.Root)
                    ? Path.Combine(Path.GetFullPath(record.Root), "projects")
                    : null;
            }
            catch (Exception fault) when (fault is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException)
            {
                // Only these four exception kinds become null. Any other exception propagates to
                // whoever invoked the delegate.
                return null;
            }
        };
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
