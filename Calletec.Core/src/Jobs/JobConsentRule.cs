/*
 * The consent rules a job can declare. Undeclared is the zero value, so a job that sets no rule
 * has Undeclared.
 */
namespace Calletec.Core.Jobs;

/// <summary>
/// The consent rule a job declares.
/// </summary>
public enum JobConsentRule
{
    Undeclared,
    NoPersonPictured,
    PhotographsStayOnThisComputer,
    UploadNeedsPermittingRecord,
    UploadCheckedBeforeItLeft,
    LikenessMustStand,
    LikenessCoversVoice,
}
