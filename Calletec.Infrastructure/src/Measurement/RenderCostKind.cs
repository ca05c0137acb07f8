using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// Which part of <see cref="RenderCostMeasurement"/> a stored figure feeds.
/// </summary>
/// <remarks>
/// A closed set rather than a free string: the figure is uploaded with the
/// owner's consent, so a value a future build invents has to be
/// one this build chose to accept and keep, and the uploader's guard refuses
/// the rest rather than passing them through.
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RenderCostKind
{
    /// <summary>
    /// JSON: <c>firstFrame</c>, stated explicitly so a later rename here is a
    /// contract change rather than a silent wire change.
    /// </summary>
    [JsonStringEnumMemberName("firstFrame")]
    FirstFrame,

    /// <summary>JSON: <c>marginal</c>.</summary>
    [JsonStringEnumMemberName("marginal")]
    Marginal,
}
