namespace Calletec.Telemetry;

/// <summary>
/// Activity and metric names emitted by Calletec's telemetry shim. Every name here is
/// developer-owned; no user content (member name, email, prompt, likeness name,
/// filename, or path) is ever part of a name or signal.
/// </summary>
public static class TelemetryNames
{
    /// <summary>Activity source for the service host <c>Passage</c> controller.</summary>
    public const string PassageSource = "Calletec.Passage";

    /// <summary>Meter for the service host <c>Passage</c> controller.</summary>
    public const string PassageMeter = "Calletec.Passage";

    /// <summary>Activity source for the service host <c>Scenes</c> controller.</summary>
    public const string ScenesSource = "Calletec.Scenes";

    /// <summary>Meter for the service host <c>Scenes</c> controller.</summary>
    public const string ScenesMeter = "Calletec.Scenes";

    /// <summary>Activity source for the service host <c>NewLikeness</c> panel.</summary>
    public const string NewLikenessSource = "Calletec.NewLikeness";

    /// <summary>Activity source for the service host <c>Setup</c> configuration operations.</summary>
    public const string SetupSource = "Calletec.Setup";

    /// <summary>Meter for aggregate worker hardware, runtime CPU and machine memory.</summary>
    public const string HardwareMeter = "Calletec.Hardware";

    /// <summary>Meter for parent worker job process observations.</summary>
    public const string JobsMeter = "Calletec.Jobs";

    /// <summary>Activity source for the worker's embedded <c>generate.py</c> path.</summary>
    public const string WorkerRenderSource = "Calletec.Worker.Render";

    /// <summary>Activity source for the worker's embedded <c>train.py</c> path.</summary>
    public const string WorkerTrainSource = "Calletec.Worker.Train";

    /// <summary>Activity source for the worker's embedded <c>hydrate.py</c> path.</summary>
    public const string WorkerHydrationSource = "Calletec.Worker.Hydration";

    /// <summary>
    /// Fixed <c>service.name</c> for the service host. Literal, not the process
    /// basename: that basename is the member's own install directory, so using it as
    /// the service name would contradict the local-only policy.
    /// </summary>
    public const string ServiceApp = "calletec.app";

    /// <summary>Fixed <c>service.name</c> for the non-interactive worker (see <see cref="ServiceApp"/>).</summary>
    public const string ServiceWorker = "calletec.worker";

    /// <summary>Environment variable a host sets so its metrics, traces and logs identify it.</summary>
    public const string ServiceEnvVar = "CALLETEC_TELEMETRY_SERVICE";

    /// <summary>
    /// Allow-list of attribute keys Calletec may emit. Any attribute whose key is not
    /// in this set is dropped before export, so user content cannot leave the process
    /// even if a call site forgets to scrub it.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedAttributeKeys =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "firstlight.result",
            "scene.result",
            "render.image_count",
            "render.lora_multiplier",
            "render.steps",
            "render.blocks_to_swap",
            "render.text_encoder_on_cpu",
            "render.duplicate_face",
            "render.identity",
            "error.type",
            "job.kind",
            "job.result",
            "entitlement.result",
            "entitlement.reason",
            "train.image_count",
            "train.resumed",
            "train.failure_kind",
            "newlikeness.photographs",
        };
}
