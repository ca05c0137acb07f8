/*
 * Identifies one job across the service, the journal and the pipe. It wraps a Guid and travels as
 * the Guid's string, so a journal line or a JSON-RPC message carries the plain identifier.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Jobs;

[JsonConverter(typeof(JobIdJsonConverter))]
public readonly record struct JobId(Guid Value)
{
    /// <summary>A fresh identifier for a newly admitted job.</summary>
    public static JobId New() => new(Guid.NewGuid());

    public override string ToString() => Value.ToString();
}

/// <summary>Reads and writes a <see cref="JobId"/> as its Guid string.</summary>
public sealed class JobIdJsonConverter : JsonConverter<JobId>
{
    public override JobId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => new(reader.GetGuid());

    public override void Write(Utf8JsonWriter writer, JobId value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.Value);

    public override JobId ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => new(Guid.Parse(reader.GetString()!));

    public override void WriteAsPropertyName(Utf8JsonWriter writer, JobId value, JsonSerializerOptions options)
        => writer.WritePropertyName(value.Value.ToString());
}
