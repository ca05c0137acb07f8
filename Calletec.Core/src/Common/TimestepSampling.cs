/*
 * Holds the timestep sampling choices, which are stored in JSON by member name through the string
 * enum converter.
 */
using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

/// <summary>
/// How training samples timesteps.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TimestepSampling>))]
public enum TimestepSampling
{
    Krea2Shift,
    Shift,
    FluxShift,
}
