/*
 * Names the four provisioned environments; JSON reads and writes them as lowercase strings such as
 * "voice", not numbers.
 */
using System.Text.Json.Serialization;

namespace Calletec.Runtime.Manifest;

[JsonConverter(typeof(JsonStringEnumConverter<RuntimeComponent>))]
public enum RuntimeComponent
{
    [JsonStringEnumMemberName("backend")]
    Backend,

    [JsonStringEnumMemberName("training")]
    Training,

    [JsonStringEnumMemberName("inference")]
    Inference,

    [JsonStringEnumMemberName("voice")]
    Voice
}
