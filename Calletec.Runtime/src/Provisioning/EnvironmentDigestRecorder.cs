/*
 * Writes the manifest stamp into a provisioned environment as a small text file, through a part
 * file so an interrupted write never leaves half a stamp, and reads it back for the inspector.
 */
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Provisioning;

public sealed class EnvironmentDigestRecorder : IEnvironmentRecorder
{
    /// <summary>The stamp file in the environment directory.</summary>
    public const string StampFileName = "calletec-manifest.digest";

    public async Task RecordManifestDigestAsync(
        RuntimeComponent component,
        ResolvedEnvironment resolved,
        string digest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentException.ThrowIfNullOrWhiteSpace(digest);
        Directory.CreateDirectory(resolved.EnvironmentDirectory);
        var path = Path.Combine(resolved.EnvironmentDirectory, StampFileName);
        var part = path + ".part";
        await File.WriteAllTextAsync(part, digest, cancellationToken).ConfigureAwait(false);
        File.Move(part, path, overwrite: true);
    }

    /// <summary>The stamp recorded in the environment, or null when none was written.</summary>
    public static string? ReadRecorded(ResolvedEnvironment resolved)
    {
        var path = Path.Combine(resolved.EnvironmentDirectory, StampFileName);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
