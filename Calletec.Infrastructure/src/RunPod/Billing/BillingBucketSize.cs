/*
 * Each member is written as its lower-case attribute string, so Hour is sent as "hour" and a C#
 * rename leaves the query value unchanged.
 */
namespace Calletec.Infrastructure.RunPod.Billing;

using System.Text.Json.Serialization;

/// <summary>
/// Bucket size the (verified) billing query requires. It has no "minute".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BillingBucketSize
{
    [JsonStringEnumMemberName("hour")]
    Hour,

    [JsonStringEnumMemberName("day")]
    Day,

    [JsonStringEnumMemberName("week")]
    Week,

    [JsonStringEnumMemberName("month")]
    Month,

    [JsonStringEnumMemberName("year")]
    Year,
}
