namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json.Serialization;

/// <summary>
/// RunPod's own warm-worker retention window (FlashBoot), which cuts
/// cold-start time.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RunPodFlashBoot
{
    [JsonStringEnumMemberName("OFF")]
    Off,

    /// <summary>
    /// The C# name On stands for the wire value FLASHBOOT, so the JSON never contains "On";
    /// Priority likewise maps to PRIORITY_FLASHBOOT.
    /// </summary>
    [JsonStringEnumMemberName("FLASHBOOT")]
    On,

    [JsonStringEnumMemberName("PRIORITY_FLASHBOOT")]
    Priority,
}
