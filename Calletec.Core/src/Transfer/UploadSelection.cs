/*
 * Which of a project's photographs may be uploaded for a training run: those the document marks
 * as included, in the document's order.
 */
using Calletec.Core.Evaluation;
using Calletec.Core.Project;

namespace Calletec.Core.Transfer;

public static class UploadSelection
{
    public static IReadOnlyList<ImageEvaluation> Accepted(LikenessProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return [.. project.Images.Where(image => image.Include)];
    }
}
