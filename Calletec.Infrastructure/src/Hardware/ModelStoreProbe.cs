/*
 * What the model store holds of a base model's files: for each role the profile names, whether
 * its file is in the model root and how long it is. The raw transformer is byte-gated: it counts
 * as whole only from its known full length (HardwareMath.RawModelComplete, read by the caller).
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Hardware;

public sealed class ModelStoreProbe : IModelStoreProbe
{
    private const string ByteGatedRole = "dit-raw";

    public IReadOnlyList<ModelArtifactStatus> Inspect(IBaseModelProfile profile, string modelRoot)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var registry = ModelRegistry.For(profile);
        var statuses = new List<ModelArtifactStatus>(profile.RequiredArtifacts.Count);
        foreach (var role in profile.RequiredArtifacts)
        {
            var byteGated = string.Equals(role.Role, ByteGatedRole, StringComparison.Ordinal);
            if (string.IsNullOrWhiteSpace(modelRoot) || !registry.TryGet(role.Role, out var artifact))
            {
                statuses.Add(new ModelArtifactStatus(role, false, byteGated, 0));
                continue;
            }

            var file = new FileInfo(Path.Combine(modelRoot, artifact.FileName));
            statuses.Add(new ModelArtifactStatus(role, file.Exists, byteGated, file.Exists ? file.Length : 0));
        }

        return statuses;
    }
}
