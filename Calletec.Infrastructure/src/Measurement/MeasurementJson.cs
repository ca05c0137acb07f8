/*
 * Builds one shared, frozen set of serializer options for measurement records by copying
 * CalletecJson.Options and overriding indentation, null handling and enum format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Common;

namespace Calletec.Infrastructure.Measurement;

/// <summary>The serializer options for measurement records.</summary>
/// <remarks>
/// <see cref="CalletecJson"/>'s options, not indented, with <c>WhenWritingNull</c> (a null value
/// is omitted from a line rather than written as <c>null</c>) and enums written as their names.
/// </remarks>
public static class MeasurementJson
{
    /// <summary>The options, read-only once built.</summary>
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Unindented output keeps each record on a single line, which a line-per-record file
        // needs.
        var options = new JsonSerializerOptions(CalletecJson.Options)
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
        };

        // Once frozen, the shared static instance cannot be altered by any caller.
        options.MakeReadOnly();
        return options;
    }
}
