namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json.Serialization;

/// <summary>
/// RunPod's own coarse endpoint type, as the control API reports it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RunPodEndpointType
{
    [JsonStringEnumMemberName("QUEUE")]
    Queue,

    /// <summary>
    /// The wire value LOAD_BALANCER maps to LoadBalancer; Queue, the zero value, is what a missing
    /// field yields.
    /// </summary>
    [JsonStringEnumMemberName("LOAD_BALANCER")]
    LoadBalancer,
}
