/*
 * The three supported target platforms, written in JSON as runtime identifiers such as
 * "osx-arm64".
 */
using System.Text.Json.Serialization;

namespace Calletec.Runtime.Manifest;

[JsonConverter(typeof(JsonStringEnumConverter<RuntimePlatform>))]
public enum RuntimePlatform
{
    [JsonStringEnumMemberName("win-x64")]
    WindowsX64,

    [JsonStringEnumMemberName("linux-x64")]
    LinuxX64,

    [JsonStringEnumMemberName("osx-arm64")]
    OsxArm64
}
