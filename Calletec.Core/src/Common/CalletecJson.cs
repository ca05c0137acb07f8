/*
 * The JSON settings Calletec's own files and the backend scripts' outputs are read and written
 * with: camelCase names, enums by name, and case-insensitive reading. EvaluationJson writes the
 * evaluation documents the same way, indented.
 */
namespace Calletec.Core.Common;

/// <summary>The shared JSON settings.</summary>
public static class CalletecJson
{
    public static JsonSerializerOptions Options { get; } = Build(indented: false);

    internal static JsonSerializerOptions Build(bool indented)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = indented,
            Converters = { new JsonStringEnumConverter() },
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
