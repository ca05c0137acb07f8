/*
 * Holds the string constants that name activity sources, meters, service names and an environment
 * variable. It also holds the set of attribute keys that both the redacting processors and the
 * metric view allow through. Every source and meter name starts with "Calletec.", which is the
 * prefix CalletecMeterView matches. The Passage and Scenes source and meter share identical
 * strings, because activity sources and meters are separate namespaces in OpenTelemetry.
 */
namespace Calletec.Telemetry;

/// <summary>
/// The metric/span NAME and attribute taxonomy every instrumentation point and dashboard shares, so
/// the allowed-attribute list stays a single source of truth for the redaction boundary - a new
/// instrument cannot quietly add a PII-bearing attribute without going through this file. Naming
/// follows OpenTelemetry semantic conventions (lowercase, dot-namespaced, underscores within a token).
/// </summary>
public static class TelemetryNames
{
    // Activity sources and meters.
    public const string PassageSource = "Calletec.Passage";
    /// <summary>
    /// Naming a source here does not enable it; it records spans only when AddCalletecTelemetry
    /// lists it in AddSource, as it does for every source in this class.
    /// </summary>
    public const string ScenesSource = "Calletec.Scenes";
    /// <summary>The new-likeness flow's own source.</summary>
    public const string NewLikenessSource = "Calletec.NewLikeness";
    /// <summary>The setup orchestration flow's own source.</summary>
    public const string SetupSource = "Calletec.Setup";
    /// <summary>
    /// A meter contributes metrics only when it is passed to AddMeter in AddCalletecTelemetry, as
    /// all four of these are.
    /// </summary>
    public const string PassageMeter = "Calletec.Passage";
    public const string ScenesMeter = "Calletec.Scenes";
    /// <summary>
    /// The Hardware and Jobs meters have no activity source of the same name here, so they produce
    /// only metrics.
    /// </summary>
    public const string HardwareMeter = "Calletec.Hardware";
    public const string JobsMeter = "Calletec.Jobs";

    /// <summary>The render worker subprocess's own source, redacted by the same pipeline.</summary>
    public const string WorkerRenderSource = "Calletec.Worker.Render";

    /// <summary>The train worker subprocess's own source.</summary>
    public const string WorkerTrainSource = "Calletec.Worker.Train";

    /// <summary>The orphan-hydration worker's own source.</summary>
    public const string WorkerHydrationSource = "Calletec.Worker.Hydration";

    /// <summary>The action journal's own source.</summary>
    public const string JournalSource = "Calletec.Journal";

    /// <summary>The service name of the app personality.</summary>
    public const string ServiceApp = "calletec.app";

    /// <summary>The service name of the worker-host personality.</summary>
    public const string ServiceWorker = "calletec.worker";

    /// <summary>The environment variable that overrides the service name the host reports.</summary>
    public const string ServiceEnvVar = "CALLETEC_TELEMETRY_SERVICE";

    /// <summary>
    /// Every allowlisted attribute key - the SAME list the export-boundary redactor allowlists spans/logs
    /// by and the per-meter view keeps as tag keys. ORDINAL comparison: keys are case-sensitive ASCII
    /// tokens (<c>job.kind</c> vs <c>job.Kind</c> must not alias - the backend treats them as distinct
    /// attributes).
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedAttributeKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "firstlight.result", "scene.result",
        "render.image_count", "render.lora_multiplier", "render.steps", "render.blocks_to_swap",
        "render.text_encoder_on_cpu", "render.duplicate_face", "render.identity",
        "error.type",                                          // exception class only, never the message
        "job.kind", "job.result",
        "entitlement.result", "entitlement.reason",            // entitlement refusal warnings
        "train.image_count", "train.resumed", "train.failure_kind",
        "newlikeness.photographs", "LibraryAvailable",
        "DroppedRecordCount", "UnreadableAnswerCount", "RecoveredRecordCount",  // diagnostic descriptors
        "journal.file", "journal.dropped_chars",
    };
}
