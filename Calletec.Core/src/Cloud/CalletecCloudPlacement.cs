/*
 * Names the two areas a cloud job may be limited to.
 */
namespace Calletec.Core.Cloud;

/// <summary>
/// Where a cloud job may be placed: in Europe, or anywhere.
/// </summary>
public enum CalletecCloudPlacement
{
    Europe,
    Anywhere,
}
