namespace Calletec.Infrastructure.Models;

using Core.Rendering.Adapters;
using Jobs;

/// <summary>
/// Gets one descriptor-named scene adapter into the exact renderer-facing file.
/// </summary>
public interface ISceneAdapterStore
{
    /// <param name="pause">
    /// Checked between blocks of the eventual download, and nowhere else — a pause asked
    /// in the middle of cutting files apart waits until that is done.
    /// </param>
    Task<SceneAdapterStaging> StageAsync(
        SceneAdapter adapter,
        string modelsRoot,
        IProgress<JobProgress>? progress = null,
        DownloadPause? pause = null,
        CancellationToken cancellationToken = default);
}
