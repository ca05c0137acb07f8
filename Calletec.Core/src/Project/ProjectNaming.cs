/*
 * Fixed file and folder names for a project. The document file and the work folder each have a
 * legacy name beside the current one, while the output folder has only one name.
 */
namespace Calletec.Core.Project;

/// <summary>
/// The names of a project's document and folders, current and legacy.
/// </summary>
public static class ProjectNaming
{
    public const string DocumentFileName = "project.calletec.json";
    public const string LegacyDocumentFileName = "project.lorastudio.json";
    public const string WorkSubDir = "_calletec";
    public const string LegacyWorkSubDir = "_lorastudio";
    public const string OutputSubDir = "output";
}
