/*
 * Configures a host's OpenTelemetry metrics, tracing and optional logging, and the Sentry crash
 * gate, from one extension method. The OTLP environment variable is parsed once into a
 * loopback-only URI, and that single nullable value decides whether any exporter and the log
 * pipeline are added; ShouldExportOtlp reuses the same parser, so the test and the applied path
 * agree. One resource builder and one account-root redactor feed both the trace and log
 * processors. The metric view keeps only allowlisted tag keys, and only on meters whose names
 * start with "Calletec.". Sentry is applied first, with the consent the caller passes.
 */
using System.Diagnostics.Metrics;
using Calletec.Telemetry.Redaction;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Calletec.Telemetry;

/// <summary>
/// The one OpenTelemetry seam every Calletec host calls, so "every surface wires the same
/// resource -> collector -> exporter chain" lives in exactly one place. This owns only the
/// observability aspect; host/DI/config lifetime stays with the host, which passes in its own
/// <see cref="IHostApplicationBuilder"/>.
/// </summary>
public static class AddCalletecTelemetryExtensions
{
    /// <summary>
    /// The standard OTLP endpoint environment variable. Default export is OFF: it turns on only
    /// when this is set, and only to a loopback collector - so production telemetry can NEVER
    /// leave the machine. An arbitrary/remote endpoint is never implied.
    /// </summary>
    public const string OtlpEndpointEnvVar = "OTEL_EXPORTER_OTLP_ENDPOINT";

    /// <summary>
    /// The decision <see cref="AddCalletecTelemetry"/> applies, exposed for testing: export only when
    /// <paramref name="endpoint"/> is a concrete <b>loopback</b> URI. A null, blank (env var unset)
    /// or UNPARSEABLE or non-loopback endpoint yields <b>false</b> - no egress fallback.
    /// </summary>
    public static bool ShouldExportOtlp(string? endpoint)
        => LoopbackEndpoint(endpoint) is not null;

    /// <summary>
    /// Parses <paramref name="endpoint"/> and returns it ONLY when it is an absolute URI pointing at a
    /// loopback collector; a null, blank, unparseable or non-loopback value yields <c>null</c>. Shared by
    /// <see cref="AddCalletecTelemetry"/> and <see cref="ShouldExportOtlp"/> so the applied decision and
    /// its test cannot drift apart.
    /// </summary>
    internal static Uri? LoopbackEndpoint(string? endpoint)
        => !string.IsNullOrWhiteSpace(endpoint)
           && Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.IsLoopback
            ? uri
            : null;

    /// <summary>
    /// The aggregation-cardinality ceiling, as a per-instrument view. Returns a customization ONLY for
    /// Calletec's own meters - which keep only the allowlisted tag keys - and <c>null</c> (the SDK default)
    /// for everything else, so the host, the runtime and any unrelated library keep their defaults rather
    /// than inheriting a projection none of their attributes match.
    /// </summary>
    internal static MetricStreamConfiguration? CalletecMeterView(Instrument instrument)
        => instrument.Meter.Name.StartsWith("Calletec.", StringComparison.Ordinal)
            ? new MetricStreamConfiguration { TagKeys = TelemetryNames.AllowedAttributeKeys.ToArray() }
            : null;

    /// <summary>
    /// Wires the surface-agnostic pipeline: a process-scoped <see cref="ResourceBuilder"/> (service
    /// name and assembly version), the per-meter <see cref="CalletecMeterView">cardinality ceiling</see>,
    /// our activity sources and telemetry meters, a <see cref="RedactingActivityProcessor"/> at the
    /// pipeline edge, and an EXPLICIT OTLP exporter ONLY when <see cref="OtlpEndpointEnvVar"/> points
    /// at a loopback collector - default off, and an arbitrary/remote endpoint never falls back to egress.
    /// The OpenTelemetry log pipeline is added only alongside that loopback exporter.
    /// <paramref name="crashReportsConsent"/> is the user's recorded consent, resolved by the HOST at the
    /// composition root; the pipeline defaults to consent OFF (no crash DSN attached) until a surface asks.
    /// </summary>
    public static IHostApplicationBuilder AddCalletecTelemetry(
        this IHostApplicationBuilder builder,
        string serviceName,
        bool crashReportsConsent = false)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // A null, empty or whitespace service name throws here, before any Sentry or OpenTelemetry
        // state has been touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // An unparseable or non-loopback endpoint yields null here, so it can never select export - every
        // exporter below keys off this one decision.
        var exportUri = LoopbackEndpoint(Environment.GetEnvironmentVariable(OtlpEndpointEnvVar));

        // The sole Sentry composition-root call: attach only when BOTH the user's recorded consent and a
        // DSN are present. DSN path is the env var, then the optional SentryDsn build-metadata stamp
        // (see SentryCrashGate.ReadDsn).
        SentryCrashGate.Apply(crashReportsConsent, SentryCrashGate.ReadDsn());

        // The resource starts empty, so the only attributes are the service name and this
        // assembly's version; an assembly with no version gives a null serviceVersion.
        var resource = ResourceBuilder.CreateEmpty()
            .AddService(serviceName, serviceVersion: typeof(AddCalletecTelemetryExtensions).Assembly.GetName().Version?.ToString());

        // The account-root redactor the trace and log processors share. Built once here - the root is
        // fixed for the process.
        var redactor = CrashLogRedactor.ForCurrentUser();

        // The callbacks below capture the exportUri and redactor computed above, so metrics,
        // traces and logs all follow the same export decision.
        builder.Services.AddOpenTelemetry()
            .WithMetrics(m =>
            {
                // The runtime meter's name does not start with "Calletec.", so CalletecMeterView
                // returns null for it and its tags keep the SDK default; a "Calletec.Jobs"
                // instrument instead keeps only allowlisted keys.
                m.SetResourceBuilder(resource);
                m.AddRuntimeInstrumentation();
                // The ceiling is scoped to Calletec's own meters, not a host-wide default: a global allowlist
                // would strip every tag from the meters of other libraries the host adopts.
                m.AddView(CalletecMeterView);
                // Only these four Calletec meters are collected, plus the runtime one; an
                // instrument on any other Calletec-named meter is not collected unless its meter
                // is added here.
                m.AddMeter(TelemetryNames.PassageMeter, TelemetryNames.ScenesMeter, TelemetryNames.HardwareMeter, TelemetryNames.JobsMeter);
                if (exportUri is not null)
                {
                    m.AddOtlpExporter(o => o.Endpoint = exportUri);
                }
            })
            .WithTracing(t =>
            {
                // Spans are recorded only from the sources listed here. The redacting processor is
                // added to this same builder, so every span from these sources passes through it.
                t.SetResourceBuilder(resource)
                 .AddSource(TelemetryNames.PassageSource, TelemetryNames.ScenesSource, TelemetryNames.NewLikenessSource, TelemetryNames.SetupSource, TelemetryNames.WorkerRenderSource, TelemetryNames.WorkerTrainSource, TelemetryNames.WorkerHydrationSource)
                 // The action journal's spans pass through the same redacting edge processor.
                 .AddSource(TelemetryNames.JournalSource)
                 .AddProcessor(new RedactingActivityProcessor(TelemetryNames.AllowedAttributeKeys, redactor));
                // The single egress hop, ON only for a configured loopback collector.
                if (exportUri is not null)
                {
                    // This is the same loopback URI the metrics exporter uses. With no exportUri,
                    // traces are still processed but never exported.
                    t.AddOtlpExporter(o => o.Endpoint = exportUri);
                }
            });

        // Same loopback gate as the traces above: the log pipeline exists only when it can export locally.
        if (exportUri is not null)
        {
            // When exportUri is null, no OpenTelemetry logger is registered at all, so ILogger
            // output is not routed through OpenTelemetry.
            builder.Logging.AddOpenTelemetry(l =>
            {
                // Scopes are left off the records, so each record carries only its own state into
                // the redacting processor.
                l.IncludeScopes = false;
                // No formatted message: the structured state - whose every value the processor redacts - is
                // the record's sole content.
                l.IncludeFormattedMessage = false;
                l.SetResourceBuilder(resource);
                // The processor is added before the exporter, so each record is redacted before
                // the exporter receives it.
                l.AddProcessor(new RedactingLogRecordProcessor(TelemetryNames.AllowedAttributeKeys, redactor));
                l.AddOtlpExporter(o => o.Endpoint = exportUri);
            });
        }

        // The same builder is returned, so calls can be chained.
        return builder;
    }
}
