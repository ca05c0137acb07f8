/*
 * The composition root of both modes: the desktop app and `dradedor worker` build the same graph
 * here, and the caller starts the host. Telemetry is named for the process (calletec.worker in the
 * worker) and told the crash-report consent recorded in the settings file. The startup record is
 * the first hosted service; then the runtime, the infrastructure and its hardware, pipeline,
 * secure-cloud and licence-enforcement parts; then the app's own graph and the worker's, which
 * must come after the app's. BuildWith's action runs last, so it can replace what came before.
 */
using Calletec.Infrastructure;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Licensing;
using Calletec.Infrastructure.Pipeline;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;
using Calletec.Telemetry;
using Calletec.Worker;
using DradeDor.Diagnostics;
using DradeDor.Launching;
using DradeDor.Licensing;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Composition;

/// <summary>Builds the service host the app and the worker run on.</summary>
public static class AppHost
{
    /// <summary>The telemetry name of the desktop app; the worker sets its own before it gets here.</summary>
    internal const string AppServiceName = "calletec.app";

    /// <summary>The host for this process.</summary>
    public static IHost Build() => BuildWith(static _ => { });

    /// <summary>The host for this process, with <paramref name="last"/> applied after every registration.</summary>
    public static IHost BuildWith(Action<IServiceCollection> last)
    {
        ArgumentNullException.ThrowIfNull(last);
        var builder = Host.CreateApplicationBuilder();
        var defaultRoot = FileCrashSink.DefaultDataRoot();
        builder.AddCalletecTelemetry(
            Environment.GetEnvironmentVariable("CALLETEC_TELEMETRY_SERVICE") is { Length: > 0 } service ? service : AppServiceName,
            JsonSettingsStore.ReadCrashReportsConsent(defaultRoot));

        var services = builder.Services;
        // First, so the launch is on record before anything else starts.
        services.AddHostedService<StartupLaunchRecord>();
        services.TryAddSingleton(TimeProvider.System);

        // The runtime lives under the chosen data root; until one is chosen, under the default.
        services.TryAddSingleton(sp => new RuntimeOptions
        {
            RuntimeRoot = AppRuntimeComposition.RuntimeRootFor(sp.GetService<IDataRootStore>()),
            UvExecutable = Environment.GetEnvironmentVariable("CALLETEC_UV") is { Length: > 0 } uv ? uv : "uv",
            // A development interpreter (CALLETEC_DEV_PYTHON) stands for every component's environment.
            DevInterpreters = Environment.GetEnvironmentVariable("CALLETEC_DEV_PYTHON") is { Length: > 0 } dev
                ? Enum.GetValues<RuntimeComponent>().ToDictionary(c => c, _ => dev)
                : new Dictionary<RuntimeComponent, string>(),
        });
        services.AddCalletecRuntime();
        services.AddCalletecInfrastructure();
        services.AddCalletecHardware();
        services.AddCalletecPipeline();
        services.AddCalletecWorkerRunners();
        services.AddCalletecSecureCloud();
        // Rented and Calletec Cloud submissions go through the routing job API, each run estimated as it is sent.
        services.AddCalletecRentedExecution(Calletec.Infrastructure.RunPod.RentedSubmissionEstimate.For);
        services.AddCalletecLicensingEnforcement();

        services.AddDradeDor();
        // After AddDradeDor: the worker's composition replaces the passage's own launcher.
        services.AddDradeDorWorker();

        // Resolved by the app and registered nowhere else.
        services.TryAddSingleton<IConsentRecord, JsonConsentRecord>();
        services.TryAddSingleton<ILinkLauncher, ProcessLinkLauncher>();
        services.TryAddSingleton<Calletec.Infrastructure.RunPod.OwnKeyPathRetirement>();
        services.TryAddSingleton<Func<IPythonRuntime>>(sp => () => sp.GetRequiredService<IPythonRuntime>());
        services.AddHostedService<LeftoverCopySweepHost>();
        services.AddHostedService<OwnKeyPathRetirementHost>();
        services.AddHostedService<HardwareMetrics>();

        last(services);
        return builder.Build();
    }
}
