/*
 * Holds fixed identifiers the client shares with the cloud: the integer contract version it speaks
 * and the string ids of its two islands.
 */
namespace Calletec.Core.Cloud;

/// <summary>
/// The version of the cloud contract this client speaks.
/// </summary>
public static class CalletecCloudContract
{
    public const int Version = 1;
}

/// <summary>
/// The identifiers of the cloud islands.
/// </summary>
public static class CalletecCloudIslandIds
{
    public const string Train = "training";
    public const string Scenes = "scenes";
}
