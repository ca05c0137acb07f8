/*
 * Maps the provider's volume-type strings to an enum whose zero value, Unknown, has no wire name
 * and is the default.
 */
namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json.Serialization;

/// <summary>
/// The kind of storage behind a pod's long-lived volume.
/// </summary>
public enum RunPodVolumeType
{
    Unknown,

    [JsonStringEnumMemberName("STANDARD")]
    Standard,

    [JsonStringEnumMemberName("HIGH_PERFORMANCE")]
    HighPerformance,
}
