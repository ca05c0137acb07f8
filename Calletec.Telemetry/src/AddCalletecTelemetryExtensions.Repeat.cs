using System.Diagnostics.Metrics;
using Calletec.Telemetry.Redaction;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Calletec.Telemetry;

/// <summary>
/// Local-only OpenTelemetry wiring for a hosted service. Only the developer-owned
/// <c>Calletec.*</c> activity sources are collected, so no user content can leak from
/// framework traces.
/// </summary>
public static class AddCalletecTelemetryExtensions
{
    /// <summary>Standard OTLP endpoint variable. Unset/blank/non-loopback means no export.</summary>
    public const string OtlpEndpointEnvVar = "OTEL_EXPORTER_OTLP_ENDPOINT";

    /// <summary>True when <paramref name="endpoint"/> permits export: a loopback address.</summary>
    public static bool ShouldExportOtlp(string? endpoint) => LoopbackEndpoint(endpoint) is not null;

    /// <summary>The endpoint as a URI only when it is loopback; otherwise <c>null</c>.</summary>
    internal static Uri? LoopbackEndpoint(string? endpoint)
    {
        // Only an absolute URI whose host is loopback passes; a relative or malformed value is
        // treated like an unset one and disables export.
        return string.IsNullOrWhiteSpace(endpoint)
            || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
            || !uri.IsLoopback
            ? null
            : uri;
    }

    /// <summary>
    /// Restricts the instruments of every <c>Calletec.*</c> meter to the allowed attribute
    /// keys; instruments of other meters keep their default configuration.
    /// </summary>
    internal static MetricStreamConfiguration? CalletecMeterView(Instrument instrument) =>
        instrument.Meter.Name.StartsWith("Calletec.", StringComparison.Ordinal)
            ? new MetricStreamConfiguration { TagKeys = [.. TelemetryNames.AllowedAttributeKeys] }
            : null;

    /// <summary>
    /// Registers the metrics and tracing pipelines (and, when OTLP is enabled, the log
    /// pipeline) with redacting processors that drop any user content. Only a loopback
    /// OTLP endpoint enables export; otherwise nothing is exported.
    /// </summary>
    public static IHostApplicationBuilder AddCalletecTelemetry(
        this IHostApplicationBuilder builder,
        string serviceName,
        bool crashReportsConsent = false)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // The endpoint is read once at registration, so changing the variable later has no effect
        // until the host is rebuilt.
        string? otlpEndpoint = Environment.GetEnvironmentVariable(OtlpEndpointEnvVar);
        Uri? exportUri = LoopbackEndpoint(otlpEndpoint);

        // Crash reporting is wired here, not by the host: if the recorded consent is on
        // and a DSN is stamped in or supplied at runtime, reports flow from this point
        // on; otherwise (the default) nothing is initialized, nothing is collected, and
        // no network connection to Sentry is ever made. See SentryCrashGate.
        SentryCrashGate.Apply(crashReportsConsent, SentryCrashGate.ReadDsn());

        ResourceBuilder resource = ResourceBuilder.CreateEmpty().AddService(
            serviceName: serviceName,
            serviceVersion: typeof(AddCalletecTelemetryExtensions).Assembly.GetName().Version?.ToString());

        // One redactor instance is shared by the trace and log processors.
        CrashLogRedactor redactor = CrashLogRedactor.ForCurrentUser();

        builder.Services.AddOpenTelemetry()
            .WithMetrics(metrics =>
            {
                metrics
                    .SetResourceBuilder(resource)
                    .AddMeter(
                        TelemetryNames.HardwareMeter,
                        "datadog.dotnet-runtime",
                        "datadog.dotnet-runtime.threads",
                        "datadog.dotnet-runtime.gc",
                        "datadog.dotnet-runtime.jit",
                        "datadog.dotnet-runtime.interop")
                    .AddView(CalletecMeterView);

                if (exportUri is not null)
                {
                    metrics.AddOtlpExporter(o => o.Endpoint = exportUri);
                }
            })
            .WithTracing(tracing =>
            {
                tracing
                    .SetResourceBuilder(resource)
                    .AddSource(
                        TelemetryNames.PassageSource,
                        TelemetryNames.ScenesSource,
                        TelemetryNames.NewLikenessSource,
                        TelemetryNames.SetupSource,
                        TelemetryNames.WorkerRenderSource,
                        TelemetryNames.WorkerTrainSource,
                        TelemetryNames.WorkerHydrationSource)
                    .AddProcessor(new RedactingActivityProcessor(
                        TelemetryNames.AllowedAttributeKeys, redactor));

                // Only the standard loopback endpoint enables export. Without a configured
                // sink nothing is exported and no OTLP exporter is registered, which keeps
                // the feature local-only.
                if (exportUri is not null)
                {
                    tracing.AddOtlpExporter(o => o.Endpoint = exportUri);
                }
            });

        // Logs get no pipeline at all without a loopback sink, unlike metrics and traces, which
        // are always collected.
        if (exportUri is not null)
        {
            builder.Logging.AddOpenTelemetry(o =>
            {
                o.IncludeScopes = false;
                // Formatted messages and scopes are dropped because they can hold free text the
                // attribute allow-list never sees.
                o.IncludeFormattedMessage = false;
                o.SetResourceBuilder(resource);
                o.AddProcessor(new RedactingLogRecordProcessor(
                    TelemetryNames.AllowedAttributeKeys, redactor));
                o.AddOtlpExporter(e => e.Endpoint = exportUri);
            });
        }

        return builder;
    }
}
