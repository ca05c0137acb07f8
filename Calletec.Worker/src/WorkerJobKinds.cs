/*
 * String constants for the render job kind, the scenes origin value and the parameter keys a
 * render request carries.
 */
namespace Calletec.Worker;

public static class RenderOrigins
{
    public const string Scenes = "scenes";
}

public static class WorkerJobKinds
{
    public const string Render = "render";
}

public static class WorkerParameters
{
    public const string BaseModel = "baseModel";
    public const string ModelRecipe = "modelRecipe";
    public const string OutDir = "outDir";
    public const string Prompt = "prompt";
    /// <summary>
    /// Singular and plural keys sit side by side (Prompt/Prompts, OutDir/OutDirs,
    /// LoraMultiplier/LoraMultipliers). Their values differ only by a trailing s, so a slip
    /// silently selects the other key.
    /// </summary>
    public const string Prompts = "prompts";
    public const string OutDirs = "outDirs";
    public const string Checkpoint = "checkpoint";
    public const string MergedCheckpoints = "mergedCheckpoints";
    public const string SceneAdapters = "sceneAdapters";
    public const string Seed = "seed";
    public const string Width = "width";
    public const string Height = "height";
    /// <summary>
    /// This is the only dotted key here; it carries a W3C traceparent value under an otel prefix,
    /// unlike the camelCase keys around it.
    /// </summary>
    public const string Traceparent = "otel.traceparent";
    public const string LoraMultiplier = "loraMultiplier";
    public const string LoraMultipliers = "loraMultipliers";
    public const string Steps = "steps";
    public const string Mu = "mu";
    public const string GuidanceScale = "guidanceScale";
    public const string Fp8Scaled = "fp8Scaled";
    public const string BlocksToSwap = "blocksToSwap";
    public const string TextEncoderCpu = "textEncoderCpu";
    /// <summary>
    /// Has the same value as TrainingParameters.FreeVramMb and VoiceParameters.FreeVramMb, so all
    /// three job families read one key.
    /// </summary>
    public const string FreeVramMb = "freeVramMb";
    public const string Origin = "origin";
    public const string PlanPath = "planPath";
    public const string ChunkSize = "chunkSize";
    public const string SignUpCountry = "signUpCountry";
    public const string DeclaredCountry = "declaredCountry";
    public const string DeclaredCountryConfirmedMs = "declaredCountryConfirmedMs";
    public const string MarkOutput = "markOutput";
}
