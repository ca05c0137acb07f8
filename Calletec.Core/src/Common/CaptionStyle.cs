/*
 * Lists the caption styles, which are written to and read from JSON by member name through the
 * string enum converter.
 */
using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

[JsonConverter(typeof(JsonStringEnumConverter<CaptionStyle>))]
public enum CaptionStyle
{
    TriggerOnly,
    TriggerPlusFraming,
    Detailed,
}
