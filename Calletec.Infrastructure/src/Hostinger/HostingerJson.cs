/*
 * Exposes the default source-generated JSON contexts for VPS and runner payloads, and declares the
 * wire records for runner submissions and Docker Compose project bodies.
 */
using System.Text.Json;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.Hostinger;

internal static class HostingerJson
{
    /// <summary>
    /// Each property returns the context's shared Default instance, so callers reuse one cached set
    /// of type metadata.
    /// </summary>
    public static HostingerVpsJsonContext Vps => HostingerVpsJsonContext.Default;
    public static HostingerRunnerJsonContext Runner => HostingerRunnerJsonContext.Default;
}

/// <summary>Wire body for a runner submission. <see cref="Input"/> is a raw JSON element.</summary>
internal sealed record HostingerRunnerSubmitWire(JsonElement Input, RunPodJobPolicy Policy);

/// <summary>Wire shape of a Docker Compose project body.</summary>
internal sealed record HostingerDockerComposeWire(string ProjectName, string Content);
