/*
 * Registers the secure-cloud object graph into a service collection, and each piece is built from
 * the provider when it is first resolved. The options singleton is loaded once from the app-data
 * paths and the credential store. Both the control-plane client and the Train Lane plane read it
 * to build their HTTP clients, so settings changed after the first resolve are not picked up.
 * Several concrete singletons are registered once and then exposed under more than one interface
 * through forwarding factories, so those interfaces share one instance and its state.
 * IAppDataPaths must already be registered, because many factories request it with
 * GetRequiredService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Authentication;

using Calletec.Core.Cloud;
using Calletec.Core.Cloud.IslandCapabilities;
using Calletec.Core.Hardware;
using Calletec.Core.ModelChoice;
using Calletec.Core.Training;
using Calletec.Infrastructure.Cloud.IslandCapabilities;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Http;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transport;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// DI wiring for the vendor-run secure cloud. Registers the credential store, the paths-driven
/// <see cref="CalletecSecureCloudOptions"/>, the control-plane client, the artifact transporter,
/// the catalogs, stores, job journal, and job starter/poller services.
/// </summary>
public static class CalletecSecureCloudServiceCollectionExtensions
{
    /// <summary>
    /// Registers the secure cloud services. Each registration is a TryAdd, so earlier
    /// registrations win.
    /// </summary>
    public static IServiceCollection AddCalletecSecureCloud(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Falls back to the platform protector only when no ISecretProtector is registered.
        services.TryAddSingleton<ICalletecCloudCredentialStore>(sp => new OsCalletecCloudCredentialStore(
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetService<ISecretProtector>() ?? PlatformSecretProtector.Create()));
        // Resolves the store through the provider, so a store registered before this method runs
        // is the one the loader layers in.
        services.TryAddSingleton(sp => CalletecSecureCloudOptionsLoader.Load(
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetService<ICalletecCloudCredentialStore>()));
        services.TryAddSingleton<ICalletecCloudSession, CalletecCloudSession>();
        services.TryAddSingleton<ICalletecSecureCloudControlPlaneClient>(sp =>
        {
            var options = sp.GetRequiredService<CalletecSecureCloudOptions>();
            // Downloads go through the base-addressed plane client, while uploads get a separate
            // client built by UploadHttpClient on its own TLS handler.
            var downloadHttp = PlaneHttpClient(options);
            var uploadHttp = CalletecSecureCloudControlPlaneClient.UploadHttpClient(TlsHandler());
            return new CalletecSecureCloudControlPlaneClient(
                downloadHttp,
                options,
                sp.GetService<IAppDataPaths>(),
                null,
                sp.GetService<ICalletecCloudJobJournal>() as ICalletecCloudStartKeys,
                uploadHttp);
        });
        // Uses the no-home-region instance when the registered control-plane client does not
        // implement the reader interface.
        services.TryAddSingleton<ICalletecCloudHomeRegionReader>(sp =>
            sp.GetRequiredService<ICalletecSecureCloudControlPlaneClient>() as ICalletecCloudHomeRegionReader
            ?? NoCalletecCloudHomeRegion.Instance);
        services.TryAddSingleton<SecureCloudJobArtifactTransporter>();
        services.TryAddSingleton<ICalletecCloudTierCatalog, ControlPlaneCalletecCloudTierCatalog>();
        services.TryAddSingleton<ICalletecCloudCapabilityCatalog, ControlPlaneCalletecCloudCapabilityCatalog>();
        // Offers come from install settings in the same Root/settings folder used by the options
        // file.
        services.TryAddSingleton<IIslandCapabilityOfferProvider>(sp => IslandCapabilityOfferProvider.FromInstallSettings(
            Path.Combine(sp.GetRequiredService<IAppDataPaths>().Root, "settings")));
        services.TryAddSingleton(sp =>
        {
            var weights = OutputMarkEnvironment.WeightsDirectory(sp.GetRequiredService<IAppDataPaths>());
            // Null when no IModelChoiceService is registered, and the null folder is passed on to
            // the byte count.
            var recipeFolder = sp.GetService<IModelChoiceService>()?.FolderOf(ShippedModelChoice.Voice);
            // The lambda defers the remaining-bytes count until the estimator invokes it, rather
            // than computing it at registration.
            var voiceEstimator = new VoiceResourceEstimator(() => VoiceDownloadRemaining.Bytes(weights, recipeFolder));
            var formModel = sp.GetService<IBaseModelProfile>();
            IEnumerable<IResourceEstimator> estimators;
            // The Krea2 estimator is added ahead of the voice estimator only when an
            // IBaseModelProfile is registered; otherwise only voice is checked.
            if (formModel is null)
            {
                estimators = [voiceEstimator];
            }
            else
            {
                estimators = [new Krea2ResourceEstimator(formModel), voiceEstimator];
            }

            return new FeatureHardwareCheck(estimators, sp.GetService<IIslandCapabilityOfferProvider>());
        });
        services.TryAddSingleton<ICalletecCloudAllowance, ControlPlaneCalletecCloudAllowance>();
        services.TryAddSingleton<ICalletecCloudCreditCheckout, ControlPlaneCalletecCloudCreditCheckout>();
        services.TryAddSingleton<JsonCalletecCloudOptInStore>();
        // Forwarding to the concrete registration means the interface and the class resolve to the
        // same instance.
        services.TryAddSingleton<ICalletecCloudOptInStore>(sp => sp.GetRequiredService<JsonCalletecCloudOptInStore>());
        // Falls back to the concrete JSON store when a pre-registered opt-in store does not also
        // implement placement.
        services.TryAddSingleton<ICalletecCloudPlacementStore>(sp =>
            sp.GetRequiredService<ICalletecCloudOptInStore>() as ICalletecCloudPlacementStore
            ?? sp.GetRequiredService<JsonCalletecCloudOptInStore>());
        services.TryAddSingleton<ICalletecCloudTierSelectionStore, JsonCalletecCloudTierSelectionStore>();
        services.TryAddSingleton<ICalletecCloudTrainLaneStore, JsonCalletecCloudTrainLaneStore>();
        services.TryAddSingleton<JsonCalletecCloudJobJournal>();
        services.TryAddSingleton<ICalletecCloudJobJournal>(sp => sp.GetRequiredService<JsonCalletecCloudJobJournal>());
        services.TryAddSingleton(sp =>
        {
            var options = sp.GetRequiredService<CalletecSecureCloudOptions>();
            // The plane gets its own HttpClient, separate from the control-plane client's, built
            // from the same options.
            return new CalletecCloudTrainLanePlane(PlaneHttpClient(options), options);
        });
        // The quoter, job reader and estimator below all forward to one plane instance.
        services.TryAddSingleton<ICalletecCloudTrainLaneQuoter>(sp => sp.GetRequiredService<CalletecCloudTrainLanePlane>());
        services.TryAddSingleton<ICalletecCloudJobReader>(sp => sp.GetRequiredService<CalletecCloudTrainLanePlane>());
        services.TryAddSingleton<ICalletecCloudJobEstimator>(sp => sp.GetRequiredService<CalletecCloudTrainLanePlane>());
        // TimeProvider is optional, and null is passed when none is registered.
        services.TryAddSingleton<ICalletecCloudStartFailureLog>(sp => new FileCalletecCloudStartFailureLog(
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetService<TimeProvider>()));
        services.TryAddSingleton<CalletecCloudJobStarter>();
        // The starter and the poll interface below share one starter instance, which
        // CalletecCloudJobApi then receives as its poller.
        services.TryAddSingleton<ICalletecCloudJobStarter>(sp => sp.GetRequiredService<CalletecCloudJobStarter>());
        services.TryAddSingleton<ICalletecCloudJobPoll>(sp => sp.GetRequiredService<CalletecCloudJobStarter>());
        services.TryAddSingleton(sp => new CalletecCloudJobApi(
            sp.GetRequiredService<ICalletecCloudJobJournal>(),
            sp.GetRequiredService<ICalletecCloudJobPoll>(),
            sp.GetService<TimeProvider>()));
        // Returned so that registrations can be chained.
        return services;
    }

    /// <summary>
    /// The plane's outbound client with the standard User-Agent (see <see cref="CalletecUserAgent"/>),
    /// restricted to TLS 1.2/1.3 and based at the configured base URL when one is set.
    /// </summary>
    internal static HttpClient PlaneHttpClient(CalletecSecureCloudOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Each call builds a new handler and client, so no connection pool is shared between
        // callers.
        var client = CalletecUserAgent.CreateClient(TlsHandler());
        // With no BaseUrl the client has no BaseAddress, and callers must then send absolute URIs.
        if (options.BaseUrl is not null)
        {
            client.BaseAddress = options.BaseUrl;
        }

        return client;
    }

    /// <summary>
    /// Only TLS 1.2 and 1.3 are offered, so a server limited to older protocols fails the
    /// handshake.
    /// </summary>
    private static HttpClientHandler TlsHandler() => new()
    {
        SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
    };
}
