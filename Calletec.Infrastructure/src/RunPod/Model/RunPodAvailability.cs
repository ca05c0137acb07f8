namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json.Serialization;

/// <summary>
/// RunPod's own "could I actually get one of these right now" level, as the
/// `gpuTypes(lowestPriceInput:...)` GraphQL query reports it — see
/// <see cref="RunPodGpuType.StockStatus"/>. <see cref="Unknown"/> is NZ's own
/// value for "not reported at all" (that query simply omits the field
/// without an <c>lowestPriceInput</c>), never a fifth value RunPod itself
/// ever returns — see <see cref="RunPodControlApiClient"/>'s doc comment for why.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RunPodAvailability
{
    /// <summary>
    /// Unknown has no JsonStringEnumMemberName, so it serialises as "Unknown". It is also the zero
    /// value, so a missing field deserialises to it.
    /// </summary>
    Unknown,

    /// <summary>
    /// The other four map to RunPod's upper-case strings; for example, "LOW" reads as Low.
    /// </summary>
    [JsonStringEnumMemberName("NONE")]
    None,

    [JsonStringEnumMemberName("LOW")]
    Low,

    [JsonStringEnumMemberName("MEDIUM")]
    Medium,

    [JsonStringEnumMemberName("HIGH")]
    High,
}
