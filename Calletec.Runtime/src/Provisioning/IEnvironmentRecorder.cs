using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Provisioning;

/// <summary>
/// Records state in a component environment after it has already been
/// provisioned.
/// </summary>
public interface IEnvironmentRecorder
{
    /// <summary>
    /// Writes the manifest digest marker into a provisioned environment.
    /// </summary>
    Task RecordManifestDigestAsync(
        RuntimeComponent component,
        ResolvedEnvironment resolved,
        string digest,
        CancellationToken cancellationToken = default);
}
