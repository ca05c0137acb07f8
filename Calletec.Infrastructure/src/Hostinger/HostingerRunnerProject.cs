namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Fixed identifiers for the one Docker Compose project NZ deploys into a
/// selected Hostinger VM.
///
/// Project identity is where the image/runner-version split the milestone
/// requires lives. The Compose file's <c>name:</c> field has no interpolation,
/// so pinning this value in one place is the only thing keeping the two
/// independently-versioned concerns from drifting apart:
///
/// <list type="bullet">
///   <item><description>
///     <see cref="ProjectName"/> (and <see cref="InstallRoot"/>/
///     <see cref="RunnerPort"/>) are stable across runner feature/protocol
///     changes — <c>RUNNER_VERSION</c> is a compose environment value passed
///     at deploy time, never a different project name.
///   </description></item>
///   <item><description>
///     <see cref="RunnerImageTag"/> is the single named variable a stated
///     vulnerability or dependency response edits, referenced from both the
///     committed Compose artefact and the .NET deploy request. Non-root
///     runtime and proxy/process hardening are structural choices in the
///     artefact, not variables here.
///   </description></item>
/// </list>
/// </summary>
public static class HostingerRunnerProject
{
    /// <summary>Fixed Docker Compose project name; never changes across runner versions.</summary>
    public const string ProjectName = "calletec-runner";

    /// <summary>The single localhost port the runner listens on inside the VM.</summary>
    public const int RunnerPort = 8765;

    /// <summary>
    /// The one image tag a response edits. Version-suffixed rather than
    /// <c>:latest</c> so build hardening can pin it to a digest later without
    /// a semantic change.
    /// </summary>
    public const string RunnerImageTag = "calletec-runner:hostinger-v1";

    /// <summary>Where the Compose project and its configuration live on the VM.</summary>
    public const string InstallRoot = "/opt/calletec-runner";

    /// <summary>VM path of the owner's proprietary software tree (ComfyUI and model source).</summary>
    public const string ProprietaryTreePath = "/opt/calletec-source";

    /// <summary>Earlier VM path recognized as the proprietary software tree already supplied by the owner.</summary>
    public const string LegacyProprietaryTreePath = "/opt/calletec";
}
