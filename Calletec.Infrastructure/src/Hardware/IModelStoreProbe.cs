/*
 * Checks one base model profile's artifacts under a model root folder and returns their statuses
 * as a read-only list.
 */
using System.Collections.Generic;
using Calletec.Core.Training;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Reports the status of the model artifacts on disk for <paramref name="profile"/> under a model root.
/// </summary>
public interface IModelStoreProbe
{
    IReadOnlyList<ModelArtifactStatus> Inspect(IBaseModelProfile profile, string modelRoot);
}
