/*
 * Holds the adapter's module target, which is written to and read from JSON by member name through
 * the string enum converter.
 */
using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

/// <summary>
/// Which weights the adapter touches: every linear module, or only the attention modules.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LoraTarget>))]
public enum LoraTarget
{
    AllLinear,
    AttentionOnly,
}
