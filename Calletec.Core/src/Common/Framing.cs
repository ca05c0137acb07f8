/*
 * Holds the reference image framings, serialized by name. Unknown is the last member and not the
 * zero value, so default(Framing) is Closeup.
 */
using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

/// <summary>
/// How much of the person a reference image shows.
/// </summary>
/// <remarks>
/// Unknown is used until the image's framing is measured.
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter<Framing>))]
public enum Framing
{
    Closeup,
    Medium,
    Full,
    Unknown,
}
