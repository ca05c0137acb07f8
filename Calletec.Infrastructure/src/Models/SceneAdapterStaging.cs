using Calletec.Core.Rendering.Adapters;

namespace Calletec.Infrastructure.Models;

/// <summary>The outcome of <see cref="SceneAdapterStore.StageAsync"/>.</summary>
/// <remarks>
/// <see cref="AdapterId"/> is always set, so a failed result still says which style it was.
/// <para/>
/// <see cref="Conversion"/> is null whenever the download did not end in usable bytes; <see cref="Download"/>
/// then says how it ended.
/// </remarks>
/// <param name="AdapterId">Which style this was, so a failed result is not a nameless one.</param>
/// <param name="Download">What physically happened to the compressed file.</param>
/// <param name="Conversion">
/// <see langword="null"/> whenever the conversion did not run because the download did not finish.
/// </param>
public sealed record SceneAdapterStaging(
    string         AdapterId,
    DownloadResult? Download,
    SceneAdapterConversionResult? Conversion)
{
    /// <summary>The file a render reads, or <see langword="null"/> when this style is not installed.</summary>
    /// <remarks>Always the merged file and never the compressed one.</remarks>
    public string? MergedPath => Conversion?.DestinationPath;
}
