/*
 * How a training set is named when it leaves the computer: each kept photograph under its storage
 * name (its one-based position, as the secure cloud's package names it), and the project document
 * rewritten to keep exactly those photographs under those names, so the far side unpacks a
 * project directory with no further reconciling.
 */
using Calletec.Core.Evaluation;
using Calletec.Core.Project;
using Calletec.Infrastructure.Cloud;

namespace Calletec.Infrastructure.Transfer;

public static class TrainingSetShipment
{
    /// <summary>The storage name of the kept photograph at <paramref name="index"/>.</summary>
    public static string EntryNameFor(int index, string builtName)
        => CalletecCloudTrainingStart.EntryNameFor(index, builtName);

    /// <summary>The document as it travels: only the kept photographs, each under its storage name.</summary>
    public static LikenessProject ForTheObject(
        LikenessProject project,
        IReadOnlyList<(ImageEvaluation Image, string EntryName)> kept)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(kept);
        var named = project with { };
        named.Images = [.. kept.Select(entry => entry.Image with { Path = entry.EntryName })];
        return named;
    }
}
