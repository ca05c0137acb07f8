/*
 * Holds the subject kinds, serialized by name. Unspecified is the last member, so
 * default(SubjectClass) is Person and not Unspecified.
 */
using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

/// <summary>
/// What kind of subject the LoRA teaches.
/// </summary>
/// <remarks>
/// Unspecified is the initial, "not chosen" value.
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter<SubjectClass>))]
public enum SubjectClass
{
    Person,
    Woman,
    Man,
    Object,
    Style,
    Unspecified,
}
